/*
 * These tests check TraceRecorder and DataTypeHelpers directly, with no service or broker.
 * TraceRecorder reports through the send action it is given, so collecting (subTopic, payload)
 * pairs lets the tests check the exact order of its reports, including failed steps. The
 * DataTypeHelpers test converts text to bool, int, double, string and object arrays and back. It
 * repeats a parse under de-DE to show that parsing ignores the current culture.
 */
using System.Globalization;
using valdano.clients.machine;
using Xunit;

namespace valdano.Tests;

public class TraceRecorderAndHelpersTests
{
    [Fact]
    public void TraceRecorder_reports_each_step_through_its_send_action()
    {
        var sent = new List<(string SubTopic, string Payload)>();
        var recorder = new TraceRecorder((subTopic, payload) => sent.Add((subTopic, payload)));

        recorder.Init();
        recorder.Setup("<trace><signal name=\"speed\"/></trace>");
        recorder.Start();
        recorder.Stop();
        recorder.Disconnect();

        // A successful step sends a state change first when it has one, then its response.
        Assert.Equal(new[]
        {
            ("response", "initialized"), ("state", "SetUp"), ("response", "setup"), ("state", "Recording"),
            ("response", "started"), ("state", "Stopped")
        }, sent.Take(6));
        // The seventh message carries the setup XML re-serialized; the space before "/>" shows it
        // was not passed through verbatim.
        Assert.Equal("newdataxml", sent[6].SubTopic);
        Assert.Contains("<signal name=\"speed\" />", sent[6].Payload);
        Assert.Equal(new[] { ("completed", "True"), ("response", "stopped"), ("response", "disconnected") }, sent.Skip(7));
    }

    [Fact]
    public void TraceRecorder_reports_a_failing_step_as_exception()
    {
        var sent = new List<(string SubTopic, string Payload)>();
        var recorder = new TraceRecorder((subTopic, payload) => sent.Add((subTopic, payload)));

        // Setup before Init fails. Init then succeeds, but Start still fails because no setup has
        // succeeded. Invalid XML fails Setup again, giving the four subtopics asserted below.
        recorder.Setup("<trace/>");
        recorder.Init();
        recorder.Start();
        recorder.Setup("not xml");

        Assert.Equal(new[] { "exception", "response", "exception", "exception" }, sent.Select(s => s.SubTopic));
        Assert.StartsWith("setup: ", sent[0].Payload);
        Assert.StartsWith("start: ", sent[2].Payload);
        Assert.StartsWith("setup: ", sent[3].Payload);
    }

    [Fact]
    public void DataTypeHelpers_convert_text_to_values_and_back()
    {
        Assert.Equal(true, DataTypeHelpers.GetObjectFromString("true"));
        Assert.Equal(42, DataTypeHelpers.GetObjectFromString("42"));
        Assert.Equal(1.5, DataTypeHelpers.GetObjectFromString("1.5"));
        Assert.Equal("PART_A", DataTypeHelpers.GetObjectFromString("PART_A"));
        // Comma-separated text becomes an object array, and each element is parsed on its own: 1
        // as int, true as bool, x as string.
        var array = DataTypeHelpers.GetObjectFromString("1,true,x");
        Assert.Equal(new object[] { 1, true, "x" }, array);

        // Booleans are formatted as "True", so the round trip does not reproduce the original
        // "true".
        Assert.Equal("1,True,x", DataTypeHelpers.GetStringFromDataObject(array));
        Assert.Equal("1.5", DataTypeHelpers.GetStringFromDataObject(1.5));
        Assert.Equal("1,2", DataTypeHelpers.GetStringFromDataObject(new[] { 1, 2 }));
        Assert.Equal("null", DataTypeHelpers.GetStringFromDataObject(null));

        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // "1.5" still parses as 1.5 under de-DE, whose decimal separator is a comma.
            Assert.Equal(1.5, DataTypeHelpers.GetObjectFromString("1.5"));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
