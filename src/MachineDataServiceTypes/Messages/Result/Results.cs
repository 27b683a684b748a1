using Newtonsoft.Json;

namespace MachineDataServiceTypes.Messages.Result;

/// <summary>
/// One value of a machine address, as the machine clients hand it in.
/// </summary>
public class MachineResult
{
    public MachineResult()
    {
    }

    public MachineResult(string nodeId, object value)
    {
        NodeId = nodeId;
        Value = value;
    }

    public string NodeId { get; set; }
    public object Value { get; set; }
}

public class MachineValue
{
    public string Name { get; set; }
    public object Value { get; set; }
}

/// <summary>
/// The values of one read or notification, published for the identifier of its request.
/// </summary>
public class DataResult
{
    public DataResult(List<MachineResult> machineResults, long timestamp, string identifier)
    {
        Values = machineResults.Select(r => new MachineValue { Name = r.NodeId, Value = r.Value }).ToList();
        Timestamp = timestamp;
        Identifier = identifier;
    }

    public string Identifier { get; }
    public long Timestamp { get; }
    public List<MachineValue> Values { get; }

    public string ToJson() => JsonConvert.SerializeObject(this);

    public string ToJson(string name) =>
        JsonConvert.SerializeObject(new { Identifier, Timestamp, Values = Values.Where(v => v.Name == name) });
}

public class MachineAlarmMessage
{
    /// <summary>
    /// The machine clients raise Create and Delete, the alarm service reads Trigger and Cancel.
    /// </summary>
    public enum AlarmStatus
    {
        Trigger,
        Create = Trigger,
        Cancel,
        Delete = Cancel
    }

    public AlarmStatus Status { get; set; }
    public string Source { get; set; }
    public string Area { get; set; }
    public int Id { get; set; }
    public string Message { get; set; }
    public string Timestamp { get; set; }

    /// <summary>
    /// The same for an alarm's create and delete.
    /// </summary>
    public string UniqueIdentifier => $"{Source}_{Id}";

    public string ToJson() => JsonConvert.SerializeObject(this);
}

public class AlarmResult
{
    public AlarmResult()
    {
    }

    public AlarmResult(MachineAlarmMessage message, string identifier)
    {
        Messages = new List<MachineAlarmMessage> { message };
        Identifier = identifier;
    }

    public List<MachineAlarmMessage> Messages { get; set; } = new();
    public string Identifier { get; set; }

    public string ToJson() => JsonConvert.SerializeObject(this);
}

public class SimpleAlarmResult
{
    public List<MachineAlarmMessage> Messages { get; set; } = new();

    public string ToJson() => JsonConvert.SerializeObject(this);
}
