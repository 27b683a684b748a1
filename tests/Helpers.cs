/*
 * Shared test plumbing starts with free ports, unique temporary folders and polling with a
 * deadline. MqttProbe is a plain MQTTnet client that records every received message for later
 * lookup. RunningService starts the broker, then a probe subscribed to the service and bridge
 * topics, then the service itself, and disposes them in reverse.
 */
using System.Net;
using System.Net.Sockets;
using MQTTnet;
using Newtonsoft.Json.Linq;
using valdano.Configurations.optionClasses.Main;
using Xunit;

// The service is one per process (a new one disposes the last), and the blacklist is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace valdano.Tests;

public static class Helpers
{
    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port, which is read back before the listener is
        // stopped.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A GUID folder under mds-tests keeps each test's files apart; nothing here deletes it.
    /// </summary>
    public static string TempDirectory() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mds-tests", Guid.NewGuid().ToString())).FullName;

    public static async Task Eventually(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so one met on the last poll still passes;
        // a condition still false past the deadline throws TimeoutException after 50 ms polls.
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("the condition was not met in time");
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// A client of the service's broker that keeps every message it receives.
/// </summary>
public sealed class MqttProbe : IDisposable
{
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    private readonly List<(string Topic, string Payload)> _received = new();

    public static async Task<MqttProbe> ConnectAsync(int port, string[] topics, string user = null, string password = null)
    {
        var probe = new MqttProbe();
        probe._client.ApplicationMessageReceivedAsync += e =>
        {
            // A null payload is recorded as an empty string, so WaitFor's null check means only
            // that nothing matched.
            lock (probe._received) probe._received.Add((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString() ?? ""));
            return Task.CompletedTask;
        };
        var options = new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port)
            .WithClientId("probe-" + Guid.NewGuid()).WithCredentials(user, password).Build();
        // Retries every 250 ms while the broker is not yet listening. The filter lets attempts 0
        // to 119 retry, so the 121st failure, after about 30 s, is thrown.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await probe._client.ConnectAsync(options);
                break;
            }
            catch (Exception) when (attempt < 120)
            {
                await Task.Delay(250);
            }
        }

        // Subscribed only after connecting, so messages published before this point are not
        // recorded.
        foreach (var topic in topics)
            await probe._client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(topic).Build());
        return probe;
    }

    public Task PublishAsync(string topic, string payload) =>
        _client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build());

    public List<string> Received(string topic)
    {
        // Returns a copy taken under the lock, since the receive handler may add messages
        // meanwhile.
        lock (_received) return _received.Where(m => m.Topic == topic).Select(m => m.Payload).ToList();
    }

    public async Task<string> WaitFor(string topic, Func<string, bool> match = null, int seconds = 10)
    {
        string found = null;
        // Searches the whole recorded history, so a matching payload received before this call
        // counts too, and the first match wins.
        await Helpers.Eventually(() => (found = Received(topic).FirstOrDefault(p => match == null || match(p))) != null, seconds);
        return found;
    }

    public void Dispose() => _client.Dispose();
}

/// <summary>
/// The internal broker and the service on it, started as Program starts them.
/// </summary>
public sealed class RunningService : IDisposable
{
    public MainOptions Options { get; } = new();
    public MqttBroker.MqttBroker Broker { get; private set; }
    public MachineDataService Service { get; private set; }
    public MqttProbe Probe { get; private set; }
    public int Port => Options.MqttOptions.BrokerPort;

    public static async Task<RunningService> StartAsync(string clientType, Action<MainOptions> configure = null)
    {
        var running = new RunningService();
        var options = running.Options;
        options.MachineOptions.ClientType = clientType;
        options.MachineOptions.ClientSpecificOptions.RealisticMockOptions.MockDataFolder = Helpers.TempDirectory();
        options.MqttOptions.BrokerIp = "127.0.0.1";
        options.MqttOptions.BrokerPort = Helpers.FreePort();
        configure?.Invoke(options);

        running.Broker = new MqttBroker.MqttBroker("machine-data-service-internal", options.MqttOptions);
        await running.Broker.StartBroker();
        // The broker counts as started before it listens; the probe's connect waits until it does.
        running.Probe = await MqttProbe.ConnectAsync(running.Port,
            new[] { "machine-data-service/#", "ctrl2mqttbridge/#" });
        // The service starts only after the probe has subscribed, so messages it publishes while
        // starting reach the probe.
        running.Service = new MachineDataService(options);
        await running.Service.Start();
        return running;
    }

    public async Task<JObject> Request(string identifier, string payload, int seconds = 10)
    {
        // The result topic carries the same identifier. Because the probe keeps every message, a
        // repeated identifier returns the earlier result.
        await Probe.PublishAsync("machine-data-service/request/" + identifier, payload);
        return JObject.Parse(await Probe.WaitFor("machine-data-service/result/request-id/" + identifier, seconds: seconds));
    }

    public void Dispose()
    {
        // The broker goes last, so the probe and the service disconnect from a broker that is
        // still running.
        Probe?.Dispose();
        Service?.Dispose();
        Broker?.Dispose();
    }
}

public class RealisticMockServiceFixture : IAsyncLifetime
{
    public RunningService Running { get; private set; }

    public async Task InitializeAsync() =>
        Running = await RunningService.StartAsync("RealisticMock", o => o.MqttOptions.EnableCtrl2MqttCompatibilityLayer = true);

    public Task DisposeAsync()
    {
        Running.Dispose();
        return Task.CompletedTask;
    }
}
