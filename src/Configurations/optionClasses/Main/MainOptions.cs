/*
 * Root options object that gathers machine, logging and MQTT settings, allowed origins and service
 * switches, with every nested section created up front.
 */
using YamlDotNet.Serialization;

namespace valdano.Configurations.optionClasses.Main;

public class MainOptions {
    public machineConnection.MachineOptions MachineOptions { get; set; } =
        new machineConnection.MachineOptions();

    public LoggingOptions LoggingOptions { get; set; } = new LoggingOptions();
    public MqttOptions MqttOptions { get; set; } = new MqttOptions();

    public List<string> AllowedOrigins { get; set; } = new List<string> { "http://localhost:4201" };

    /// <summary>
    /// True unless DEFAULT_SERVICE_ENABLED is "false" in any letter case, so an unset or any other
    /// value gives true.
    /// </summary>
    public bool Enabled { get; set; } =
        (Environment.GetEnvironmentVariable("DEFAULT_SERVICE_ENABLED")?.ToLower()) != "false";
    public bool EnableMachineAlarmService { get; set; } = true;
}
