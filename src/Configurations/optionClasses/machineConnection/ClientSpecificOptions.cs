/*
 * Groups the option blocks for each machine connection type, each instantiated by default so a new
 * instance starts with every section populated.
 */
namespace valdano.Configurations.optionClasses.machineConnection;

public class ClientSpecificOptions {
    public MockOptions MockOptions { get; set; } = new MockOptions();

    public OpcUaOptions OpcUaOptions { get; set; } = new OpcUaOptions();
    public RealisticMockOptions RealisticMockOptions { get; set; } = new RealisticMockOptions();

    public SinumerikSdkOptions SinumerikSdkOptions { get; set; } = new SinumerikSdkOptions();

    public Ctrl2MqttOptions Ctrl2MqttOptions { get; set; } = new Ctrl2MqttOptions();
}
