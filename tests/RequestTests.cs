/*
 * These tests send requests to one service shared through the class fixture and check its replies.
 * Most publish JSON on machine-data-service/request/<identifier> and read the reply on
 * machine-data-service/result/request-id/<identifier>, either through _running.Request or through
 * the fixture's probe. They cover reads, writes, subscriptions and malformed payloads. They also
 * cover the ctrl2mqttbridge topic layer, and a Ctrl2Mqtt client controller pointed at the same
 * broker port.
 */
using MachineDataServiceTypes;
using MachineDataServiceTypes.Messages.Request;
using MachineDataServiceTypes.Messages.Result;
using MachineDataServiceTypes.Payloads.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using valdano.clients;
using valdano.Configurations.optionClasses.machineConnection;
using Xunit;

namespace valdano.Tests;

/// <summary>
/// Requests to a service that replays the shipped dataset, with the compatibility layer on.
/// </summary>
public class RequestTests : IClassFixture<RealisticMockServiceFixture>
{
    /// <summary>
    /// Every test in the class uses this same running service, so values written by one test can
    /// still be there for others.
    /// </summary>
    private readonly RunningService _running;

    public RequestTests(RealisticMockServiceFixture fixture)
    {
        _running = fixture.Running;
    }

    /// <summary>
    /// ReadType goes out as its name string, e.g.
    /// {"ReadType":"Last_Value","Source":"machine/tool"}.
    /// </summary>
    private static string Read(string source) => JsonConvert.SerializeObject(new { ReadType = "Last_Value", Source = source });

    /// <summary>
    /// A result with no Values makes ToList throw rather than return an empty list, so a missing
    /// array fails the test loudly.
    /// </summary>
    private static List<JToken> Values(JObject result) => result["Values"]!.ToList();

    [Fact]
    public async Task Last_value_read_returns_the_value_of_a_dataset_column()
    {
        var result = await _running.Request("read-1", Read("machine/tool"));

        // The reply echoes the identifier from the request topic.
        Assert.Equal("read-1", (string)result["Identifier"]);
        Assert.Equal("machine/tool", (string)Values(result)[0]["Name"]);
        Assert.StartsWith("TOOL", (string)Values(result)[0]["Value"]);
    }

    [Fact]
    public async Task Multiple_request_returns_every_value()
    {
        var result = await _running.Request("multi-1", JsonConvert.SerializeObject(new
        {
            ReadType = "Multiple_Request", SourceList = new[] { "machine/dmc", "machine/tool" }
        }));

        // Values come back in the same order as SourceList, so index 0 is dmc and index 1 is tool.
        Assert.Equal(new[] { "machine/dmc", "machine/tool" }, Values(result).Select(v => (string)v["Name"]));
        Assert.StartsWith("DMC", (string)Values(result)[0]["Value"]);
        Assert.StartsWith("TOOL", (string)Values(result)[1]["Value"]);
    }

    [Fact]
    public async Task Write_then_read_returns_the_written_value()
    {
        // The write is only published and no reply is awaited. The 500 ms delay gives the service
        // time to apply it before the read.
        await _running.Probe.PublishAsync("machine-data-service/request/write-1", JsonConvert.SerializeObject(new
        {
            ReadType = "Variable_write", Source = "nck/program/name", ValueToWrite = "WRITTEN.MPF"
        }));
        await Task.Delay(500);

        var result = await _running.Request("read-after-write", Read("nck/program/name"));

        Assert.Equal("WRITTEN.MPF", (string)Values(result)[0]["Value"]);
    }

    [Fact]
    public async Task Subscribe_delivers_changes_until_unsubscribe_and_a_second_identifier_gets_its_first_value_at_once()
    {
        // Subscription updates for identifier sub-speed are all published on this one result
        // topic.
        const string topic = "machine-data-service/result/request-id/sub-speed";
        await _running.Probe.PublishAsync("machine-data-service/request/sub-speed", "{\"ReadType\":\"Subscribe\",\"Source\":\"nck/spindle/speed\"}");
        // At least three distinct speeds show that updates follow the replayed dataset, not a
        // single repeated value.
        await Helpers.Eventually(() => _running.Probe.Received(topic).Select(p => Values(JObject.Parse(p))[0]["Value"]!.ToString()).Distinct().Count() >= 3);

        // Unsubscribe goes to the same identifier's request topic as the subscribe did.
        await _running.Probe.PublishAsync("machine-data-service/request/sub-speed", "{\"ReadType\":\"Unsubscribe\",\"Source\":\"nck/spindle/speed\"}");
        // The first delay lets in-flight updates land before the count is taken. The next 2.5 s
        // must then add nothing to it.
        await Task.Delay(500);
        var countAfterUnsubscribe = _running.Probe.Received(topic).Count;
        await Task.Delay(2500);
        Assert.Equal(countAfterUnsubscribe, _running.Probe.Received(topic).Count);

        // The dmc changes only when the dataset starts again, so the second identifier's value can
        // only come from the subscribe itself.
        await _running.Request("sub-dmc-1", "{\"ReadType\":\"Subscribe\",\"Source\":\"machine/dmc\"}");
        // A one-second limit keeps the second subscribe from waiting for a later change in the
        // replay.
        var second = await _running.Request("sub-dmc-2", "{\"ReadType\":\"Subscribe\",\"Source\":\"machine/dmc\"}", seconds: 1);
        Assert.StartsWith("DMC", (string)Values(second)[0]["Value"]);
    }

    [Fact]
    public async Task Empty_non_json_and_unknown_read_type_payloads_are_dropped_and_the_service_answers_the_next_request()
    {
        // Four payloads are sent: an empty one, non-JSON text, a numeric ReadType, and one with no
        // ReadType at all.
        foreach (var payload in new[] { "", "not json", "{\"ReadType\":99,\"Source\":\"machine/tool\"}", "{\"Source\":\"machine/tool\"}" })
        {
            await _running.Probe.PublishAsync("machine-data-service/request/bad", payload);
        }

        var result = await _running.Request("after-bad", Read("machine/tool"));

        Assert.StartsWith("TOOL", (string)Values(result)[0]["Value"]);
        // None of the bad payloads produces a reply, and the read above proves the service kept
        // working.
        Assert.Empty(_running.Probe.Received("machine-data-service/result/request-id/bad"));
    }

    [Fact]
    public async Task Compatibility_layer_answers_read_readmultiple_write_and_subscribe()
    {
        var probe = _running.Probe;
        // The source is the rest of the topic after read/. The payload is empty and the answer
        // arrives on readresult/<source>.
        await probe.PublishAsync("ctrl2mqttbridge/read/machine/tool", "");
        Assert.StartsWith("TOOL", await probe.WaitFor("ctrl2mqttbridge/readresult/machine/tool"));

        // Sources are separated by newlines, and each one is answered on its own readresult topic.
        await probe.PublishAsync("ctrl2mqttbridge/readmultiple", "machine/dmc\nplc/DB100.DBB1");
        Assert.StartsWith("DMC", await probe.WaitFor("ctrl2mqttbridge/readresult/machine/dmc"));
        Assert.True(int.TryParse(await probe.WaitFor("ctrl2mqttbridge/readresult/plc/DB100.DBB1"), out _));

        await probe.PublishAsync("ctrl2mqttbridge/write/compat/value", "42");
        await Task.Delay(500);
        await probe.PublishAsync("ctrl2mqttbridge/read/compat/value", "");
        // The predicate skips any earlier value on this topic, such as one left by the plain read
        // above, until "42" arrives.
        await probe.WaitFor("ctrl2mqttbridge/readresult/compat/value", p => p == "42");

        await probe.PublishAsync("ctrl2mqttbridge/subscribe/nck/axis/x/position", "");
        // Subscription values arrive on subscriptionnotification/<source>, and at least two
        // distinct positions show they change.
        await Helpers.Eventually(() => probe.Received("ctrl2mqttbridge/subscriptionnotification/nck/axis/x/position").Distinct().Count() >= 2);
    }

    [Fact]
    public async Task Ctrl2Mqtt_client_connects_to_the_bridge_and_reads_writes_and_subscribes_its_dataset()
    {
        // MachineIp carries host and port, which here are the fixture broker's local port, so this
        // client talks to the running service's compatibility layer.
        var options = new MachineOptions { ClientType = "Ctrl2Mqtt", MachineIp = "127.0.0.1:" + _running.Port };
        using var controller = new MachineClientController(options);
        var statuses = new List<MachineDataServiceStatus>();
        var notifications = new List<DataResult>();
        controller.NewMachineDataNotification += (_, result) => { lock (notifications) notifications.Add(result); };
        await controller.StartAsync();
        // The status handler is attached after StartAsync, so the wait below only sees statuses
        // raised from then on.
        controller.StatusChangedEventHandler += (_, status) => { lock (statuses) statuses.Add(status); };

        await Helpers.Eventually(() => { lock (statuses) return statuses.Any(s => s.Connected && s.ClientType == "Ctrl2Mqtt"); }, 25);

        var read = controller.ReadItems(new DataRequest(new Payload { ReadType = ReadType.Last_Value, Source = "machine/tool" }, "c-read"));
        Assert.StartsWith("TOOL", (string)read!.Values[0].Value);

        controller.Write(new WriteRequest(new WritePayload { ReadType = ReadType.Variable_write, Source = "bridge/value", ValueToWrite = "7" }, "c-write"));
        await Task.Delay(500);
        var written = controller.ReadItems(new DataRequest(new Payload { ReadType = ReadType.Last_Value, Source = "bridge/value" }, "c-read"));
        // The written "7" reads back as the string "7", not a number.
        Assert.Equal("7", written!.Values[0].Value);

        controller.Subscribe(new DataRequest(new Payload { ReadType = ReadType.Subscribe, Source = "nck/spindle/speed" }, "c-sub"));
        await Helpers.Eventually(() =>
        {
            // Only notifications for this identifier and source count, and at least two are
            // required.
            lock (notifications) return notifications.Count(n => n.Identifier == "c-sub" && n.Values[0].Name == "nck/spindle/speed") >= 2;
        });
    }
}
