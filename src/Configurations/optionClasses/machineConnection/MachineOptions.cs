/*
 * Holds the machine connection settings: the client type, the machine address and the options for
 * each client. On Windows the constructor replaces the default client type.
 */
namespace valdano.Configurations.optionClasses.machineConnection;

public class MachineOptions
{
    public string ClientType { get; set; } = "RealisticMock";
    public string MachineIp { get; set; } = "192.168.214.1";

    public ClientSpecificOptions ClientSpecificOptions { get; set; } = new();

    public MachineOptions()
    {
        // On Windows Operate SDK is supported.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            ClientType = "OperateNet";
        }
    }
}
