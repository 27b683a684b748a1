/*
 * Turns incoming MQTT topics and payloads into request objects. ProcessMqttInput routes by topic
 * prefix: first the bridge compatibility topic when that layer is enabled, then the request
 * prefix, then the trace prefix. It returns null for anything else. Request topics carry their
 * identifier as the subtopic and a JSON payload, which PayloadValidator parses into a typed
 * payload. Trace topics map subtopic keywords to trace requests, and bridge topics encode the
 * operation and address in the path. A null result means the message is ignored.
 */
using valdano.Configurations.optionClasses.Main;
using MachineDataServiceTypes.Messages.Request;
using MachineDataServiceTypes.Payloads.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ILogger = Serilog.ILogger;
using SLog = Serilog.Log;

namespace valdano.MessageOrganizer;

public class MqttMessageHandler {
    private static ILogger Log => SLog.ForContext<MqttMessageHandler>();
    private MqttOptions _mqttOptions;
    private readonly string _traceTopicPrefix;
    private readonly string _requestTopicPrefix;

    public MqttMessageHandler(MqttOptions mqttOptions) {
        _mqttOptions = mqttOptions;
        // Prefixes are built once; with the defaults they are "machine-data-service/trace" and
        // "machine-data-service/request".
        _traceTopicPrefix = _mqttOptions.GeneralMachineDataServiceTopic + "/" + _mqttOptions.TraceTopic;
        _requestTopicPrefix = _mqttOptions.GeneralMachineDataServiceTopic + "/" + _mqttOptions.RequestTopic;
    }

    public IRequest? ProcessMqttInput(string topic, string payload = "invalid") {
        // The compatibility check runs first, so while the layer is enabled a bridge topic is
        // handled here before the request or trace checks.
        if (_mqttOptions.EnableCtrl2MqttCompatibilityLayer && topic.StartsWith(_mqttOptions.Ctrl2MqttTopic))
            return ProcessCtrl2MqttRequests(topic, payload);

        if (topic.StartsWith(_requestTopicPrefix))
            return ProcessMqttRequests(topic, payload);

        if (topic.StartsWith(_traceTopicPrefix))
            return ProcessTraceRequests(topic, payload);

        Log.Error("topic structure does not fit to any known structure. Ignoring request.");
        return null;
    }

    private IRequest? ProcessTraceRequests(string topic, string payload)
    {
        // Skips the prefix and its separating slash, so "machine-data-service/trace/start" gives
        // "start"; a bare prefix gives an empty subtopic, which matches no keyword.
        var subTopic = topic.Length > _traceTopicPrefix.Length ? topic.Substring(_traceTopicPrefix.Length + 1) : "";
        
        // Matching is by prefix, so a subtopic such as "init/x" still counts as init; only setup
        // uses the payload.
        if (subTopic.StartsWith("init")) return new TraceRequest(RequestType.Trace_init);
        if (subTopic.StartsWith("disconnect")) return new TraceRequest(RequestType.Trace_disconnect);
        if (subTopic.StartsWith("start")) return new TraceRequest(RequestType.Trace_start);
        if (subTopic.StartsWith("stop")) return new TraceRequest(RequestType.Trace_stop); 
        
        if (subTopic.StartsWith("setup")) return new TraceSetupRequest(payload);


        Log.Debug("No request subtopic found. Ignoring messsage.");
        return null;
    }

    private IRequest? ProcessMqttRequests(string topic, string payload = "invalid") {
        string identifier;
        // For "machine-data-service/request/job1" the identifier is "job1"; with no subtopic a new
        // GUID is used.
        if (topic.Length <= _requestTopicPrefix.Length) {
            Log.Warning("request had no identifier set as a subtopic. using a guid instead");
            identifier = Guid.NewGuid().ToString();
        }
        else {
            identifier = topic.Substring(_requestTopicPrefix.Length + 1);
        }

        var deserializedPayload = PayloadValidator.GetDeserializedPayload(payload);
        if (deserializedPayload == null) {
            Log.Warning("payload could not be deserialized. ignoring request.");
            return null;
        }

        try {
            // Write and alarm-read payloads get dedicated request types; every other read type
            // becomes a DataRequest.
            switch (deserializedPayload.ReadType) {
                case ReadType.Variable_write:
                    return new WriteRequest(deserializedPayload, identifier);
                case ReadType.Alarm_read:
                    return new AlarmRequest(deserializedPayload, identifier);
                default:
                    return new DataRequest(deserializedPayload, identifier);
            }
        } catch (Exception e) {
            Log.Warning("Issue while creating Request out of payload. Reason is " + e.Message);
            return null;
        }
    }

    private IRequest? ProcessCtrl2MqttRequests(string topic, string payload = "invalid") {
        Log.Verbose("ProcessCtrl2MqttRequests topic {A} = {B}", topic, payload);
        // With the default bridge topic, "ctrl2mqttbridge/subscribe/a/b/" gives "a/b", which is
        // used both as the source address and as the request identifier.
        if (topic.StartsWith(_mqttOptions.Ctrl2MqttTopic + "/subscribe/")) {
            var cropped =
                topic.Substring((_mqttOptions.Ctrl2MqttTopic + "/subscribe/").Length).Trim('/');

            return new DataRequest(new Payload {
                ReadType = ReadType.Subscribe,
                Source = cropped
            }, cropped);
        }

        if (topic.StartsWith(_mqttOptions.Ctrl2MqttTopic + "/read/")) {
            var cropped = topic.Substring((_mqttOptions.Ctrl2MqttTopic + "/read/").Length).Trim('/');
            return new DataRequest(new Payload {
                ReadType = ReadType.Last_Value,
                Source = cropped
            }, cropped);
        }

        // The check has no trailing slash, so both "readmultiple" and "readmultiple/x" match; the
        // addresses come from payload lines, so "a\r\nb" gives ["a", "b"].
        if (topic.StartsWith(_mqttOptions.Ctrl2MqttTopic + "/readmultiple")) {
            var cropped = topic.Substring((_mqttOptions.Ctrl2MqttTopic + "/readmultiple").Length).Trim('/');

            return new DataRequest(new MultiplePayload {
                ReadType = ReadType.Multiple_Request,
                Source = cropped,
                SourceList = payload.Replace("\r", "").Split('\n').ToList()
            }, cropped);
        }

        if (topic.StartsWith(_mqttOptions.Ctrl2MqttTopic + "/write/")) {
            var cropped = topic.Substring((_mqttOptions.Ctrl2MqttTopic + "/write/").Length).Trim('/');

            // The raw payload text is the value to write; no JSON parsing happens on this path.
            return new WriteRequest(new WritePayload {
                ReadType = ReadType.Variable_write,
                Source = cropped,
                ValueToWrite = payload
            }, cropped);
        }

        // Unknown bridge operations return null without a log entry.
        return null;
    }
}

/// <summary>
/// Parses request payload JSON and converts it to the concrete payload class matching its read
/// type.
/// </summary>
public static class PayloadValidator {
    /// <summary>
    /// Log entries from this class are tagged with the MqttMessageHandler context.
    /// </summary>
    private static ILogger Log => SLog.ForContext<MqttMessageHandler>();

    public static IPayload? GetDeserializedPayload(string payloadString) {
        try {
            var payload = JsonConvert.DeserializeObject<JObject>(payloadString);

            // A payload that parses to null, such as the JSON literal null, is dropped.
            if (payload == null)
                return null;

            var prePayload = payload.ToObject<Payload>();
            // Only numeric read types 1 through 14 are accepted; anything else is logged and
            // dropped.
            if ((int)prePayload.ReadType is >= 1 and <= 14)
                return GetSimplePayload(payload);

            Log.Warning("Invalid Read Type in payload " + payloadString + " Message is dropped.");
            return null;
        } catch (JsonReaderException e) {
            Log.Warning("Was not able to read payload " + payloadString + " Message is dropped. The exception is " +
                      e.Message);
            return null;
        } catch (JsonSerializationException e) {
            Log.Warning(
                "Was not able to serialize payload " + payloadString + " Message is dropped. The exception is " +
                e.Message);
            return null;
        }
    }

    /// <summary>
    /// Reconverts the same JSON object into the subtype its read type needs, so the extra fields
    /// are bound; subscribe, alarm and unlisted types keep the base Payload already converted.
    /// </summary>
    private static IPayload? GetSimplePayload(JObject? deserializedPayload) {
        if (deserializedPayload == null)
            return null;

        var payload = deserializedPayload.ToObject<Payload>();

        switch (payload.ReadType) {
            case ReadType.Variable_write:
                return deserializedPayload.ToObject<WritePayload>();
            case ReadType.Subscribe:
                return payload;
            case ReadType.Last_Value:
                return deserializedPayload.ToObject<Payload>();
            case ReadType.Array_Read:
                return deserializedPayload.ToObject<ArrayPayload>();
            case ReadType.Text_Read:
                return deserializedPayload.ToObject<TextPayload>();
            case ReadType.Struct_Read:
                return deserializedPayload.ToObject<StructPayload>();
            case ReadType.Multiple_Request:
                return deserializedPayload.ToObject<MultiplePayload>();
            case ReadType.Alarm_read:
                return payload;
            case ReadType.Alarm_UnSubscribe:
                return payload;
            case ReadType.Trace_setup:
                return deserializedPayload.ToObject<TraceSetupPayload>();
            default:
                return payload;
        }
    }
}
