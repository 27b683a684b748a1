/*
 * Turns a parsed request payload into a typed request that the service dispatches on RequestType.
 * DataRequest maps the reading, subscribing and unsubscribing read types and gathers either one
 * address or a list. WriteRequest pairs one address with its value, and AlarmRequest carries one
 * cache key. The two trace requests carry either a step or the setup XML, with an empty
 * identifier.
 */
using MachineDataServiceTypes.Payloads.Input;

namespace MachineDataServiceTypes.Messages.Request;

/// <summary>
/// The second names of a value reach the same case of the service as the first.
/// </summary>
public enum RequestType
{
    Read,
    READ = Read,
    /// <summary>
    /// READ and MULTIREAD both equal Read (0), so a multiple read and a single read share one
    /// RequestType and differ only in the count of Ids; Write, the next name, is 1.
    /// </summary>
    MULTIREAD = Read,
    Write,
    SubscribeCyclic,
    Unsubscribe,
    GetAlarm,
    InitTrace,
    Trace_init = InitTrace,
    SetupTrace,
    StartTrace,
    Trace_start = StartTrace,
    StopTrace,
    Trace_stop = StopTrace,
    DisconnectTrace,
    Trace_disconnect = DisconnectTrace
}

public interface IRequest
{
    RequestType RequestType { get; }
    string Identifier { get; }
}

/// <summary>
/// A read, subscribe or unsubscribe of the payload's Source, or of the SourceList of a multiple
/// request.
/// </summary>
public class DataRequest : IRequest
{
    public DataRequest(IPayload payload, string identifier)
    {
        Identifier = identifier;
        // Any other read type, such as Variable_write, Alarm_read or Trace_setup, throws
        // ArgumentException here.
        RequestType = payload.ReadType switch
        {
            ReadType.Last_Value or ReadType.Array_Read or ReadType.Text_Read or ReadType.Struct_Read => RequestType.READ,
            ReadType.Multiple_Request => RequestType.MULTIREAD,
            ReadType.Subscribe => RequestType.SubscribeCyclic,
            ReadType.Unsubscribe => RequestType.Unsubscribe,
            _ => throw new ArgumentException($"read type {payload.ReadType} is no data request")
        };
        // A multiple payload's SourceList is taken as the same list, not copied. Any other payload
        // gives a one-item list of its Source and must derive from Payload, or the cast throws
        // InvalidCastException.
        Ids = payload is MultiplePayload multiplePayload
            ? multiplePayload.SourceList
            : new List<string> { ((Payload)payload).Source };
    }

    public RequestType RequestType { get; }
    public string Identifier { get; }
    public List<string> Ids { get; }
}

public class WriteRequest : IRequest
{
    public WriteRequest(IPayload payload, string identifier)
    {
        // A payload that is not a WritePayload throws InvalidCastException; the value stays the
        // string it was parsed as.
        var writePayload = (WritePayload)payload;
        Identifier = identifier;
        IdsWithValues = new Dictionary<string, object> { [writePayload.Source] = writePayload.ValueToWrite };
    }

    public RequestType RequestType => RequestType.Write;
    public string Identifier { get; }
    public Dictionary<string, object> IdsWithValues { get; }
}

/// <summary>
/// Asks for cached alarms; the Source is a cache key such as "alarms/&lt;unique identifier&gt;".
/// </summary>
public class AlarmRequest : IRequest
{
    public AlarmRequest(IPayload payload, string identifier)
    {
        Identifier = identifier;
        Ids = new List<string> { ((Payload)payload).Source };
    }

    public RequestType RequestType => RequestType.GetAlarm;
    public string Identifier { get; }
    public List<string> Ids { get; }
}

public class TraceRequest : IRequest
{
    public TraceRequest(RequestType requestType)
    {
        RequestType = requestType;
    }

    public RequestType RequestType { get; }
    public string Identifier => "";
}

public class TraceSetupRequest : IRequest
{
    public string xml;

    public TraceSetupRequest(string xml)
    {
        this.xml = xml;
    }

    public RequestType RequestType => RequestType.SetupTrace;
    public string Identifier => "";
}
