using Serilog;

namespace valdano.clients.mqtt.handlers;

/// <summary>
/// Callback signature for incoming MQTT messages.
/// </summary>
public delegate void MessageReceivedHandler(object source, MessageReceivedArgs e);
