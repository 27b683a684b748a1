/*
 * Holds MQTT broker, credential and topic settings, taken mostly from environment variables with
 * fallbacks. On Windows, the constructor then overrides them with fixed bridge-compatible values.
 * The message handler later joins the topic pieces with '/'.
 */
namespace valdano.Configurations.optionClasses.Main;

public class MqttOptions {
    public bool EnableCtrl2MqttCompatibilityLayer = false;
    /// <summary>
    /// bool.Parse and int.Parse throw on malformed environment values, which fails construction.
    /// </summary>
    public bool StartInternalBroker = bool.Parse((Environment.GetEnvironmentVariable("MQTT_START_INTERNAL_BROKER") ?? "false"));

    public string Ctrl2MqttTopic = "ctrl2mqttbridge";
    public string? Username = Environment.GetEnvironmentVariable("MQTT_USERNAME");
    public string? Password = Environment.GetEnvironmentVariable("MQTT_PASSWORD");
    public string BrokerIp = Environment.GetEnvironmentVariable("MQTT_BROKER_IP") ?? "localhost";
    public int BrokerPort = int.Parse(Environment.GetEnvironmentVariable("MQTT_BROKER_PORT") ?? "1883");

    /// <summary>
    /// Leading and trailing slashes are trimmed, so a value of "/request/" still joins cleanly into
    /// "machine-data-service/request".
    /// </summary>
    public string GeneralMachineDataServiceTopic =
        (Environment.GetEnvironmentVariable("MQTT_GENERAL_MACHINE_DATA_SERVICE_TOPIC") ?? "machine-data-service").Trim('/');

    public string RequestTopic = (Environment.GetEnvironmentVariable("MQTT_REQUEST_TOPIC") ?? "request").Trim('/');
    public string ResultTopic = (Environment.GetEnvironmentVariable("MQTT_RESULT_TOPIC") ?? "result").Trim('/');
    public string TraceTopic = (Environment.GetEnvironmentVariable("MQTT_TRACE_TOPIC") ?? "trace").Trim('/');

    /// <summary>
    /// Runs after the field initializers, so on Windows these values replace whatever the
    /// environment supplied.
    /// </summary>
    public MqttOptions() {
        var runningPlatform = Environment.OSVersion.Platform;
        if (runningPlatform == PlatformID.Win32NT) {
            StartInternalBroker = true;
            BrokerPort = 51883;
            Username = "Ctrl2MqttBridge";
            Password = "Ctrl2MqttBridge";
            EnableCtrl2MqttCompatibilityLayer = true;
        }
    }
}
