/*
 * Holds bridge credentials as a single user:password string.
 */
namespace valdano.Configurations.optionClasses.machineConnection;

public class Ctrl2MqttOptions {
    public string Credentials { get; set; } = "Ctrl2MqttBridge:Ctrl2MqttBridge";
}
