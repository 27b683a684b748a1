using Newtonsoft.Json;

namespace MachineDataServiceTypes.Messages;

/// <summary>
/// The cache keys of the currently open alarms.
/// </summary>
public class IdInformationPayload
{
    public List<string> Ids { get; set; } = new();

    public string ToJson() => JsonConvert.SerializeObject(this);
}
