/*
 * Fixed text keys, one per machine client kind; for some kinds, such as SinumerikSdk, the string
 * value differs from the constant name.
 */
namespace valdano.clients.machine;

public static class ClientType
{
    public const string SinumerikSdk = "SinumerikSdkClient";
    public const string OperateNet = "OperateNet";
    public const string OpcUa = "OpcUa";
    public const string Mock = "Mock";
    public const string BRARENIA = "BRARENIACtrlConnector";
    public const string RealisticMock = "RealisticMock";
    public const string Ctrl2Mqtt = "Ctrl2Mqtt";
}
