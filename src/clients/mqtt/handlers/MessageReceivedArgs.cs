/*
 * Event data carrying an MQTT topic and its payload text, both set once in the constructor.
 */
namespace valdano.clients.mqtt.handlers;

public class MessageReceivedArgs : EventArgs
{
    public MessageReceivedArgs(string topic, string payload)
    {
        Topic = topic;
        Payload = payload;
    }

    public string Topic { get; }
    public string Payload { get; }
}
