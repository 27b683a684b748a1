/*
 * Runs the internal broker, the service's MQTT client and the settings loader against real sockets
 * and files. The broker test checks which publishes a subscribed probe receives and which status
 * topics it sees. The restart test times the client's silent-interval restart and reconnect, and
 * the settings test round-trips a YAML file in a temporary directory named by SETTINGS_DIRECTORY.
 */
using valdano.clients.mqtt;
using valdano.Configurations.optionClasses;
using valdano.Configurations.optionClasses.Main;
using Xunit;

namespace valdano.Tests;

public class BrokerAndSettingsTests
{
    [Fact]
    public async Task Broker_drops_publishes_of_other_credentials_and_of_blacklisted_topics_and_publishes_its_status()
    {
        var options = new MqttOptions { BrokerIp = "127.0.0.1", BrokerPort = Helpers.FreePort(), Username = "user", Password = "secret" };
        using var broker = new MqttBroker.MqttBroker("machine-data-service-internal", options);
        await broker.StartBroker();
        using var reader = await MqttProbe.ConnectAsync(options.BrokerPort, new[] { "t/#", "broker/status/#" }, "user", "secret");
        using var serviceClient = new MqttClient(options);
        await serviceClient.StartClient();
        // Right user, wrong password: ConnectAsync throws if the connect keeps failing, so the
        // test needs this client connected and only its publishes dropped.
        using var intruder = await MqttProbe.ConnectAsync(options.BrokerPort, new string[0], "user", "wrong");
        BlacklistedTopics.UpdateBlacklistedTopics(new List<string> { "reserved" });
        try
        {
            await intruder.PublishAsync("t/intruder", "x");
            // Sent by the service's own client, yet expected to be dropped for its blacklisted
            // topic, while the broker's internal publish on the next line must pass.
            serviceClient.Publish("t/reserved/by-service", "x");
            broker.PublishInternal("t/reserved/internal", "x");
            serviceClient.Publish("t/service", "x");

            await reader.WaitFor("t/service");
            await reader.WaitFor("t/reserved/internal");
            // The two awaited messages were published after the dropped ones; the extra 500 ms
            // gives any dropped message time to arrive, so the empty checks below mean something.
            await Task.Delay(500);
            Assert.Empty(reader.Received("t/intruder"));
            Assert.Empty(reader.Received("t/reserved/by-service"));

            await reader.WaitFor("broker/status/uptime", seconds: 8);
            await reader.WaitFor("broker/status/clients", p => p == "4");
            Assert.NotEmpty(reader.Received("broker/status/messages"));
        }
        finally
        {
            // The blacklist is static, so it is cleared even when an assertion fails; otherwise
            // later tests would still see reserved blocked.
            BlacklistedTopics.UpdateBlacklistedTopics(new List<string>());
        }
    }

    [Fact]
    public async Task Mqtt_client_restarts_after_consecutive_silent_intervals_only_and_connects_again()
    {
        var options = new MqttOptions { BrokerIp = "127.0.0.1", BrokerPort = Helpers.FreePort() };
        using var broker = new MqttBroker.MqttBroker("machine-data-service-internal", options);
        await broker.StartBroker();
        using var requester = await MqttProbe.ConnectAsync(options.BrokerPort, new string[0]);
        using var client = new MqttClient(options);
        var changes = new List<(bool Connected, DateTime At)>();
        client.ConnectedChanged += (_, connected) => { lock (changes) changes.Add((connected, DateTime.UtcNow)); };
        await client.StartClient(maxZeroMessageIntervals: 2);
        var started = DateTime.UtcNow;
        await client.SubscribeToRequestTopic();

        // The health check reports every 5 s: the first interval is silent, a request in the second
        // starts the count again, so the third and fourth silent intervals lead to the restart.
        await Task.Delay(started.AddSeconds(7) - DateTime.UtcNow);
        await requester.PublishAsync("machine-data-service/request/r", "{}");
        await Helpers.Eventually(() => { lock (changes) return changes.Any(c => !c.Connected); }, 20);
        // Reports end at 5, 10, 15 and 20 s. The request at 7 s falls in the second interval, so
        // the third and fourth are the two consecutive silent ones and the restart comes after 20
        // s. A count that ignored the request would restart at 15 s, below 17.5 s, and fail here.
        lock (changes) Assert.True(changes.First(c => !c.Connected).At > started.AddSeconds(17.5));

        // After the restart the client must connect again, with Connected as the last reported
        // change.
        await Helpers.Eventually(() => { lock (changes) return client.IsConnected && changes.Last().Connected; });
    }

    [Fact]
    public void Settings_file_is_created_with_defaults_and_a_changed_value_is_used_and_written_back()
    {
        var directory = Helpers.TempDirectory();
        Environment.SetEnvironmentVariable("SETTINGS_DIRECTORY", directory);
        try
        {
            var path = Path.Combine(directory, "mainSettings.yaml");
            Assert.Equal("RealisticMock", OptionClient.GetOptionsFromFile().MachineOptions.ClientType);
            Assert.True(File.Exists(path));

            // Each Replace needs the generated file to hold exactly that text. If a line is
            // written differently it stays unchanged, and its assertion below fails.
            File.WriteAllText(path, File.ReadAllText(path)
                .Replace("ClientType: RealisticMock", "ClientType: Mock")
                .Replace("RequestTopic: request", "RequestTopic: requests")
                .Replace("EnableCtrl2MqttCompatibilityLayer: false", "EnableCtrl2MqttCompatibilityLayer: true"));
            var changed = OptionClient.GetOptionsFromFile();
            // Writing the read options back must keep the edited value, as the file text check at
            // the end shows.
            OptionClient.WriteOptionsToFile(changed);

            Assert.Equal("Mock", changed.MachineOptions.ClientType);
            Assert.Equal("requests", changed.MqttOptions.RequestTopic);
            Assert.True(changed.MqttOptions.EnableCtrl2MqttCompatibilityLayer);
            Assert.Contains("ClientType: Mock", File.ReadAllText(path));
        }
        finally
        {
            // Cleared so later tests do not read or write settings in this temporary directory.
            Environment.SetEnvironmentVariable("SETTINGS_DIRECTORY", null);
        }
    }
}
