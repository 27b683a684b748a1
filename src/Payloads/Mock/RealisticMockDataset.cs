/*
 * Loads a CSV file into in-memory mock records keyed by column header and replays them one at a
 * time. The first row supplies the headers, and the second row fixes each column's type. Every
 * data row from the second on is converted to those types. Two configured addresses are
 * overwritten in all records with a shared random DMC and tool id, which are regenerated on Reset.
 * GetNextRecord walks the list and returns null after the last record until Reset is called.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Serilog;

namespace valdano.Payloads.Mock;

/// <summary>
/// Holds one row as address-to-value pairs in a concurrent map.
/// </summary>
public class RealisticMockRecord {
    private ConcurrentDictionary<string, object?> ValueMap { get; } = new ConcurrentDictionary<string, object?>();

    public RealisticMockRecord(List<object?> values, List<string> header) {
        // values must have at least as many entries as header; with a duplicate header, only the
        // first column's value is kept.
        for (var i = 0; i < header.Count; i++) ValueMap.TryAdd(header[i], values[i]);
    }

    public object? GetValue(string machineAddress) {
        // Unknown addresses return null, which looks the same as a stored null.
        if (!ValueMap.ContainsKey(machineAddress)) return null;

        return ValueMap[machineAddress];
    }

    public void SetValue(string machineAddress, object value) {
        // Overwrites an existing address or adds a new one, so addresses absent from the CSV can
        // be injected.
        if (ValueMap.ContainsKey(machineAddress))
            ValueMap[machineAddress] = value;
        else
            ValueMap.TryAdd(machineAddress, value);
    }
}

public class RealistMockDataset {
    private RealisticMockRecord? _currentRecord;
    private readonly List<RealisticMockRecord> _records = new List<RealisticMockRecord>();
    public readonly string FilePath;
    private readonly string _dmcAddress;
    private readonly string _toolIdAddress;


    private List<string> _headers = new List<string>();
    private List<Type> _types = new List<Type>();

    public RealistMockDataset(string filePath, string csvDelimiter, string dmcAddress, string toolIdAddress) {
        _dmcAddress = dmcAddress;
        _toolIdAddress = toolIdAddress;

        ReadFromFile(filePath, csvDelimiter);
        SetRandomDmcToolValues();
        _currentRecord = null;
        FilePath = filePath;
    }

    private static ILogger Log => Serilog.Log.ForContext<RealistMockDataset>();

    public List<RealisticMockRecord> Records => _records;

    public RealisticMockRecord? GetNextRecord() {
        // The first call returns the first record; an empty dataset makes the index throw.
        if (_currentRecord == null)
            return _currentRecord = _records[0];


        // Finds the position by reference with a linear search; past the last record the position
        // stays put, so later calls keep returning null.
        var indexOf = _records.IndexOf(_currentRecord);
        if (_records.Count > indexOf + 1) {
            _currentRecord = _records[indexOf + 1];
            return _currentRecord;
        }

        return null;
    }

    public void Reset() {
        _currentRecord = null;
        SetRandomDmcToolValues();
    }

    private void SetRandomDmcToolValues() {
        var randomNumber = new Random();
        // The upper bound of Next is exclusive, so both ids get 9 digits, such as TOOL123456789;
        // all records share the same pair.
        var randomToolId = "TOOL" + randomNumber.Next(100000000, 999999999);
        var randomDmc = "DMC" + randomNumber.Next(100000000, 999999999);
        Log.Debug($"Generated random tool id: {randomToolId}");
        Log.Debug($"Generated random dmc: {randomDmc}");
        foreach (var record in _records) {
            record.SetValue(_dmcAddress, randomDmc);

            record.SetValue(_toolIdAddress, randomToolId);
        }
    }

    private void ReadFromFile(string filePath, string csvDelimiter) {
        Log.Information($"Reading file {filePath}");

        // TextFieldParser does the delimiter splitting and handles quoted fields.
        using (var csvParser = new Microsoft.VisualBasic.FileIO.TextFieldParser(filePath)) {
            csvParser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited;
            csvParser.SetDelimiters(csvDelimiter);
            var headerFinished = false;
            var typesDetermined = false;
            while (!csvParser.EndOfData) {
                var fields = csvParser.ReadFields();
                if (fields == null) continue;

                if (!headerFinished) {
                    _headers = fields.ToList();
                    headerFinished = true;

                    continue;
                }


                // Types come only from the first data row; later rows must parse as those types,
                // or the conversion throws out of the constructor.
                if (!typesDetermined) {
                    _types = fields.Select(f => {
                        // Bracketed fields become arrays, checked as int, then double, then bool,
                        // else string; so "[1,2]" is int[] and "[]" is string[].
                        if (f.StartsWith("[") && f.EndsWith("]")) {
                            var value = f.Substring(1, f.Length - 2).Split(',');
                            if (value.All(a => int.TryParse(a, out _)))
                                return typeof(int[]);
                            if (value.All(a => double.TryParse(a, CultureInfo.InvariantCulture, out _)))
                                return typeof(double[]);
                            if (value.All(a => bool.TryParse(a, out _)))
                                return typeof(bool[]);
                            return typeof(string[]);
                        }

                        // A scalar is double only if it contains a dot, so "3.0" is double but "3"
                        // is int; anything that does not parse stays a string.
                        if (f.Contains('.') && double.TryParse(f, CultureInfo.InvariantCulture, out _))
                            return typeof(double);
                        if (int.TryParse(f, out _))
                            return typeof(int);
                        if (bool.TryParse(f, out _))
                            return typeof(bool);
                        return typeof(string);
                    }).ToList();

                    Log.Debug("Field types: " + string.Join(", ", _types.Select(t => t.Name)));
                    typesDetermined = true;
                }


                // _types[index] requires each row to have no more fields than the type row.
                var values = fields.Select((f, index) => {
                    var type = _types[index];

                    if (type == typeof(string))
                        return f;

                    if (type.IsArray) {
                        var arrayElements = f.Trim('[', ']').Split(',');
                        // remove the quotes
                        arrayElements = Array.ConvertAll(arrayElements, s => s.Replace("\'", ""));

                        if (type == typeof(double[]))
                            return Array.ConvertAll(arrayElements, s => double.Parse(s, CultureInfo.InvariantCulture));
                        if (type == typeof(int[]))
                            return Array.ConvertAll(arrayElements, int.Parse);
                        if (type == typeof(bool[]))
                            return Array.ConvertAll(arrayElements, bool.Parse);
                        // string[] elements keep any whitespace around them; only single quotes
                        // are removed.
                        return arrayElements;
                    }

                    // Scalars use invariant culture, so decimals need a dot, as in "1.5".
                    return Convert.ChangeType(f, type, CultureInfo.InvariantCulture);
                }).ToList();

                // Each record receives the shared header list and pairs values with headers by
                // position.
                _records.Add(new RealisticMockRecord(values, _headers));
            }
        }
    }
}
