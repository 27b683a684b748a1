using Newtonsoft.Json;

namespace MachineDataServiceTypes;

/// <summary>
/// The retained status of the service: which machine client it runs and whether it is connected.
/// </summary>
public class MachineDataServiceStatus
{
    public string ClientType { get; set; }
    public bool Connected { get; set; }

    public string ToJson() => JsonConvert.SerializeObject(this);
}
