namespace MachineDataServiceTypes.Payloads.Input;

/// <summary>
/// What a request asks for. PayloadValidator accepts the values 1 to 14.
/// </summary>
public enum ReadType
{
    Subscribe = 1,
    Last_Value,
    Array_Read,
    Text_Read,
    Struct_Read,
    Multiple_Request,
    Variable_write,
    Alarm_read,
    Alarm_UnSubscribe,
    Trace_setup,
    Unsubscribe
}

public interface IPayload
{
    ReadType ReadType { get; }
}

/// <summary>
/// The JSON body of a request on the request topic; Source is the machine address.
/// </summary>
public class Payload : IPayload
{
    public ReadType ReadType { get; set; }
    public string Source { get; set; }
}

public class WritePayload : Payload
{
    public string ValueToWrite { get; set; }
}

public class MultiplePayload : Payload
{
    public List<string> SourceList { get; set; }
}

public class ArrayPayload : Payload
{
}

public class TextPayload : Payload
{
}

public class StructPayload : Payload
{
}

public class TraceSetupPayload : Payload
{
}
