/*
 * These tests exercise the service as a whole. The first launches MachineDataService.dll as a
 * child dotnet process in an empty working folder, with environment variables for an internal
 * broker and a dataset file. It then checks the status, the settings file and a startup console
 * line, and kills the process in finally. The others use RunningService to check Mock alarms and
 * special node reads, reloading to a new client type without adding broker connections, and
 * Start's behaviour when disabled.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using valdano.Configurations.optionClasses.Main;
using Xunit;

namespace valdano.Tests;

public class ServiceTests
{
    [Fact]
    public async Task Start_creates_the_settings_file_and_publishes_a_retained_status()
    {
        var directory = Helpers.TempDirectory();
        var port = Helpers.FreePort();
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "MachineDataService.dll"))
        {
            WorkingDirectory = directory,
            RedirectStandardOutput = true,
            Environment =
            {
                ["MQTT_START_INTERNAL_BROKER"] = "true",
                ["MQTT_BROKER_PORT"] = port.ToString(),
                ["DEFAULT_DATASET_FILE_PATH"] = Path.Combine(AppContext.BaseDirectory, "Configurations/Default/MockData/sample.csv.tpl")
            }
        };
        using var service = Process.Start(start)!;
        var output = new List<string>();
        // Data can be null when the output stream closes, hence the null check in the condition
        // below.
        service.OutputDataReceived += (_, line) => { lock (output) output.Add(line.Data); };
        service.BeginOutputReadLine();
        try
        {
            // The probe connects only after the process is up, so it can only see a status
            // published earlier if the broker keeps that message.
            using var probe = await MqttProbe.ConnectAsync(port, new[] { "machine-data-service/status" });
            var status = JObject.Parse(await probe.WaitFor("machine-data-service/status", seconds: 30));

            // With no settings file in the working folder, the status shows RealisticMock as the
            // client type.
            Assert.Equal("RealisticMock", (string)status["ClientType"]);
            Assert.True((bool)status["Connected"]);
            Assert.True(File.Exists(Path.Combine(directory, "Configurations/Files/mainSettings.yaml")));
            await Helpers.Eventually(() => { lock (output) return output.Any(l => l != null && l.Contains("MachineDataService started")); });
        }
        finally
        {
            // Kill in finally stops the child process even when an assertion fails.
            service.Kill();
        }
    }

    [Fact]
    public async Task Mock_service_publishes_its_alarms_answers_alarm_reads_and_reads_special_nodes()
    {
        using var running = await RunningService.StartAsync("Mock");

        var flag = await running.Request("flag", "{\"ReadType\":\"Last_Value\",\"Source\":\"plc/DB800.DBX1.1\"}");
        // Flags are sent as lowercase "true" or "false" strings.
        Assert.Contains((string)flag["Values"]![0]!["Value"], new[] { "true", "false" });

        // Each alarm has its own topic, alarms/nck_<id>.
        var created = JObject.Parse(await running.Probe.WaitFor("machine-data-service/result/alarms/nck_2001", seconds: 20));
        Assert.Equal("PLC ist nicht hochgelaufen", (string)created["Message"]);
        await running.Probe.WaitFor("machine-data-service/result/alarms/ids", p => p.Contains("alarms/nck_2001"));
        var cached = await running.Request("alarm-read", "{\"ReadType\":\"Alarm_read\",\"Source\":\"alarms/nck_2001\"}");
        Assert.Equal(2001, (int)cached["Messages"]![0]!["Id"]);
        // Reading an alarm that was never raised returns an empty Messages array rather than an
        // error.
        var unknown = await running.Request("alarm-unknown", "{\"ReadType\":\"Alarm_read\",\"Source\":\"alarms/nck_1\"}");
        Assert.Empty(unknown["Messages"]!);

        // 8084 follows, then each alarm's delete removes it from the open alarms.
        await running.Probe.WaitFor("machine-data-service/result/alarms/nck_8084", seconds: 10);
        await running.Probe.WaitFor("machine-data-service/result/alarms/ids", p => p == "{\"Ids\":[\"alarms/nck_8084\"]}", 15);
    }

    /// <summary>
    /// This counts established TCP connections whose local port is the broker port, which is how
    /// many clients are connected to the broker.
    /// </summary>
    private static int BrokerConnections(int port) => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
        .Count(c => c.LocalEndPoint.Port == port && c.State == TcpState.Established);

    [Fact]
    public async Task Reload_serves_requests_with_the_new_client_type_shows_it_in_the_status_and_keeps_one_client()
    {
        using var running = await RunningService.StartAsync("RealisticMock");
        // This baseline includes the service's own connection. After the reload the count must
        // return to it, meaning the old client was replaced rather than added to.
        var connections = BrokerConnections(running.Port);
        // Reusing the running MqttOptions keeps the reloaded service on the same broker.
        var options = new MainOptions { MqttOptions = running.Options.MqttOptions };
        options.MachineOptions.ClientType = "Mock";

        await running.Service.Reload(options);

        await running.Probe.WaitFor("machine-data-service/status", p => p.Contains("\"Mock\""));
        var result = await running.Request("after-reload", "{\"ReadType\":\"Last_Value\",\"Source\":\"nck/program/name\"}");
        Assert.True(double.TryParse((string)result["Values"]![0]!["Value"], out _));
        await Helpers.Eventually(() => BrokerConnections(running.Port) == connections);

        // Reloaded as disabled, the service keeps no connection of its own.
        await running.Service.Reload(new MainOptions { MqttOptions = running.Options.MqttOptions, Enabled = false });
        // Once reloaded as disabled, one connection fewer than the baseline remains.
        await Helpers.Eventually(() => BrokerConnections(running.Port) == connections - 1);
    }

    [Fact]
    public async Task Start_when_disabled_starts_nothing_and_stops_a_running_service()
    {
        var disabled = new MainOptions { Enabled = false };
        // Start reports being disabled through its returned message rather than by throwing.
        Assert.Equal("MachineDataService is disabled. Not starting.", await new MachineDataService(disabled).Start());

        using var running = await RunningService.StartAsync("RealisticMock");
        // Changing Enabled on the live options object is enough for the next Start to stop the
        // running service.
        running.Options.Enabled = false;

        Assert.Equal("MachineDataService is disabled. Stopping.", await running.Service.Start());
        Assert.False(running.Service.IsRunning());
    }
}
