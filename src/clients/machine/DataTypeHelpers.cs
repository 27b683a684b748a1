/*
 * Converts between the text form of machine values and typed objects. GetObjectFromString turns
 * text into a bool, int, double, string or object array. GetStringFromDataObject turns values back
 * into text, using invariant number formatting and comma-joined arrays, so simple values survive a
 * round trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Serilog;

namespace valdano.clients.machine;

public class DataTypeHelpers
{
    public static object GetObjectFromString(string value)
    {
        // Any comma marks an array, so a single value can never use a comma as decimal separator.
        var isArray = value.Contains(',');
        object valToSend = null;

        try
        {
            // Parsers are tried in order bool, int, double, then raw text: "True" gives true, "3"
            // gives int 3, "3.5" gives double 3.5 and "abc" stays a string.
            if (!isArray)
            {
                if (bool.TryParse(value, out var convertedBool))
                {
                    valToSend = convertedBool;
                }
                else if (int.TryParse(value, CultureInfo.InvariantCulture, out var convertedInt))
                {
                    valToSend = convertedInt;
                }
                else if (double.TryParse(value, CultureInfo.InvariantCulture, out var convertedDouble))
                {
                    valToSend = convertedDouble;
                }
                else
                {
                    valToSend = value;
                }
            }
            else
            {
                // Each piece is parsed on its own, so "1,true,x" gives object[] {1, true, "x"}. An
                // empty piece, as in "a,", stays an empty string.
                var valueSplitted = value.Split(',');
                var list = new List<object>();
                foreach (var valueItem in valueSplitted)
                {
                    list.Add(GetObjectFromString(valueItem));
                }
                valToSend = list.ToArray();
            }
        }
        catch
        {
        }

        // If parsing throws, the original text is returned instead of null.
        return valToSend??value;
    }

    /// <summary>
    /// Only exact runtime types are matched, and null gives the text "null".
    /// </summary>
    public static string GetStringFromDataObject(object item)
    {
        if (item == null)
        {
            return "null";
        }

        try
        {
            var type = item.GetType();

            if (type == typeof(string))
                return (string)item;
            // DateTime, bool and the integer types use the default ToString, so DateTime text
            // follows the current culture. Bool gives "True" or "False", which bool.TryParse reads
            // back.
            if (type == typeof(DateTime))
                return ((DateTime)item).ToString();
            if (type == typeof(bool))
                return ((bool)item).ToString();
            if (type == typeof(char))
                return ((char)item).ToString();
            if (type == typeof(byte))
                return ((byte)item).ToString();
            if (type == typeof(sbyte))
                return ((sbyte)item).ToString();
            if (type == typeof(int))
                return ((int)item).ToString();
            if (type == typeof(short))
                return ((short)item).ToString();
            if (type == typeof(ushort))
                return ((ushort)item).ToString();
            if (type == typeof(uint))
                return ((uint)item).ToString();
            // Invariant culture already writes a dot, so the Replace leaves that text unchanged.
            if (type == typeof(double))
                return ((double)item).ToString(CultureInfo.InvariantCulture).Replace(",", ".");
            if (type == typeof(float))
                return ((float)item).ToString(CultureInfo.InvariantCulture).Replace(",", ".");
            if (type == typeof(Object[]))
                return string.Join(",", (item as Object[]).Select(x => GetStringFromDataObject(x)).ToArray());

            // Any other array, such as int[] {1, 2}, is read element by element and joined to
            // "1,2".
            if (type.IsArray)
            {
                var list = new List<object>();
                for (int i = 0; i < (item as Array).Length; i++)
                {
                    list.Add((item as Array).GetValue(i));
                }

                return string.Join(",", list.Select(x => GetStringFromDataObject(x)).ToArray());
            }
        }
        catch (Exception ex)
        {
            Log.ForContext<DataTypeHelpers>().Warning(ex, "Exception on Type conversion of item {@item}", item);
            return ex.ToString();
        }

        // Types not listed above, such as long or decimal, end here: a warning is logged and the
        // type name is returned instead of the value.
        Log.ForContext<DataTypeHelpers>().Warning("unknown type conversion of item {@item}", item);
        return item.GetType().ToString();
    }
}
