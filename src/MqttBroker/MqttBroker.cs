/*
 * Hosts an embedded MQTT server on the configured port, together with a managed internal client
 * that connects back to it. That client publishes uptime, client-count and message-count topics
 * under broker/status. Connection validation stores, for each client id, whether the supplied
 * credentials match the options. Publish interception uses that flag and a topic blacklist to
 * decide whether a message is forwarded, and it counts messages. StartBroker must run before
 * IsConnected or Dispose is used, because it creates the server and background task they touch.
 */
using System.Net.Sockets;
using valdano.clients.mqtt;
using valdano.Configurations.optionClasses.Main;
using MQTTnet;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Protocol;
using MQTTnet.Server;
using ILogger = Serilog.ILogger;
using SLog = Serilog.Log;

namespace valdano.MqttBroker;

public class MqttBroker : IDisposable {
    private MqttServer _mqttServer;
    public bool IsConnected => _mqttServer.IsStarted;

    private static ILogger Log => SLog.ForContext<MqttBroker>();
    private readonly string _internalClientId;
    private readonly MqttOptions _mqttOptions;
    private Timer? statusTimer;
    public DateTime StartTime { get; }
    private int _messageCounter;
    public int MessageCounter => _messageCounter;
    /// <summary>
    /// Counts stored client ids, not live sessions: this class only removes an entry in order to
    /// re-add it on reconnect.
    /// </summary>
    public int ClientsConnected => _clientRights.Count;

    private readonly IManagedMqttClient _mqttClient = new MqttClientFactory().CreateManagedMqttClient();
    /// <summary>
    /// Maps each client id to whether its credentials matched; guarded by _newConnectionLock
    /// because the handlers run concurrently on pool threads.
    /// </summary>
    public readonly Dictionary<string, bool> _clientRights = new Dictionary<string, bool>();
    /// <summary>
    /// Declared volatile so the loop in the background task sees Dispose clearing it.
    /// </summary>
    private volatile bool _threadEnable = true;


    private Task _threadTask = null!;

    private readonly object _newConnectionLock = new object();


    public MqttBroker(string internalClientId, MqttOptions mqttOptions) {
        _internalClientId = internalClientId;
        _mqttOptions = mqttOptions;
        StartTime = DateTime.Now;
    }

    public async Task StartBroker() {
        var serverOptions = new MqttServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointPort(_mqttOptions.BrokerPort)
            .Build();

        _mqttServer = new MqttServerFactory().CreateMqttServer(serverOptions);
        // Each handler is offloaded with Task.Run and the returned task is handed to the server,
        // so the rights entry or publish decision is set when that task completes.
        _mqttServer.ValidatingConnectionAsync += e => Task.Run(() => OnNewConnection(e));
        _mqttServer.InterceptingPublishAsync += e => Task.Run(() => OnNewMessage(e));

        try {
            // StartBroker returns once this task is scheduled; server start, client start and the
            // status loop all happen inside it.
            _threadTask = Task.Run(async () => {
                try {
                    Log.Information("starting up");
                    await _mqttServer.StartAsync();
                } catch (SocketException) {
                    Log.Error($"could not be started. The Socket {_mqttOptions.BrokerPort} is occupied");
                    Environment.Exit(1);
                }

                while (!_mqttServer.IsStarted) {
                    Log.Information("waiting for mqtt server to start");
                    await Task.Delay(500);
                }

                Log.Information("mqtt server started. Starting internal client");
                // The internal client logs in with the configured credentials, so it gets
                // publishing rights through the same check as any other client.
                var optionBuilder =
                    new MqttClientOptionsBuilder()
                        .WithClientId(_internalClientId)
                        .WithCredentials(_mqttOptions.Username, _mqttOptions.Password)
                        .WithTcpServer(_mqttOptions.BrokerIp, _mqttOptions.BrokerPort);

                var managedOptions = new ManagedMqttClientOptionsBuilder()
                    .WithAutoReconnectDelay(TimeSpan.FromSeconds(60))
                    .WithClientOptions(optionBuilder.Build())
                    .Build();

                await _mqttClient.StartAsync(managedOptions);


                // Publishes status every 5 s until Dispose clears _threadEnable; the exit can lag
                // by up to one delay.
                while (_threadEnable) {
                    await Task.Delay(5000);

                    var timeConnected = DateTime.Now.Subtract(StartTime);

                    PublishInternal("broker/status/uptime",
                        $"{timeConnected.Days} days, {timeConnected.Hours}:{timeConnected.Minutes}:{timeConnected.Seconds}");
                    PublishInternal("broker/status/clients", $"{ClientsConnected}");
                    PublishInternal("broker/status/messages", $"{MessageCounter}");
                }
            });
            // The timer publishes the same status topics, first after 6 s and then every 5 s,
            // independently of the loop.
            statusTimer = new Timer(StatusTimerCallback, null, TimeSpan.FromSeconds(6),
                TimeSpan.FromSeconds(5)); // Initial delay and period
        } catch (Exception e) {
            Log.Error("mqtt server was not able to start. Port might be occupied. The Exception is " + e.Message);
        }
    }

    private void StatusTimerCallback(object? state) {
        var timeConnected = DateTime.Now.Subtract(StartTime);

        PublishInternal("broker/status/uptime",
            $"{timeConnected.Days} days, {timeConnected.Hours}:{timeConnected.Minutes}:{timeConnected.Seconds}");
        PublishInternal("broker/status/clients", $"{ClientsConnected}");
        PublishInternal("broker/status/messages", $"{MessageCounter}");
    }


    /// <summary>
    /// qos is cast straight to the MQTT level enum, so 0, 1 and 2 are the meaningful values; the
    /// enqueue task is not awaited, and the managed client queues the message.
    /// </summary>
    public void PublishInternal(string topic, string message, int qos = 1, bool retain = false) {
        _mqttClient.EnqueueAsync(new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(message)
            .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qos)
            .WithRetainFlag(retain)
            .Build());
    }


    private void OnNewConnection(ValidatingConnectionEventArgs context) {
        lock (_newConnectionLock) {
            Log.Information("New connection: ClientId = " + context.ClientId + ", Endpoint = " + context.Endpoint);

            // A reconnecting id replaces its old flag, so the latest credentials decide.
            if (_clientRights.ContainsKey(context.ClientId)) _clientRights.Remove(context.ClientId);

            // Nothing here refuses the connection; the stored flag only decides later whether this
            // client's publishes pass.
            _clientRights.Add(context.ClientId, HasValidCredentials(context));
        }
    }

    private bool HasValidCredentials(ValidatingConnectionEventArgs context) {
        // With both username and password empty, every client is granted rights.
        if (string.IsNullOrEmpty(_mqttOptions.Username) && string.IsNullOrEmpty(_mqttOptions.Password))
            return true;

        // The comparison is ordinal, so both values must match exactly, including case.
        return string.Equals(context.UserName, _mqttOptions.Username, StringComparison.Ordinal) &&
               string.Equals(context.Password, _mqttOptions.Password, StringComparison.Ordinal);
    }

    private void OnNewMessage(InterceptingPublishEventArgs context) {
        context.ProcessPublish = true;
        bool hasRights;
        // An id with no stored entry yields false and is treated as having no rights.
        lock (_newConnectionLock) _clientRights.TryGetValue(context.ClientId, out hasRights);
        // Even the internal client needs a matching credential flag; it is the only client exempt
        // from the blacklist.
        if (context.ClientId == _internalClientId && hasRights) context.ProcessPublish = true;
        else {
            if (!hasRights) {
                Log.Warning("client with ID " + context.ClientId +
                            " has no rights to publish. Use the credentials specified in the options to publish");
                context.ProcessPublish = false;
            }

            if (context.ClientId != _internalClientId &&
                BlacklistedTopics.ContainsBlacklisted(context.ApplicationMessage.Topic)) {
                Log.Warning($"Client with ID {context.ClientId} tried to publish to a blacklisted topic. The message is dropped");
                context.ProcessPublish = false;
            }
        }

        // Dropped publishes are still counted; only this status topic is excluded.
        if (context.ApplicationMessage.Topic == "machine-data-service/status") {
            Log.Verbose("skipping message counter increase, because this is a default status message");
            return;
        }

        Interlocked.Increment(ref _messageCounter);
    }

    /// <summary>
    /// Stops the timer, then ends the loop and waits for the task before disposing the client and
    /// server it uses, so this blocks until the current delay ends.
    /// </summary>
    public void Dispose() {
        statusTimer?.Dispose();
        _threadEnable = false;
        _threadTask.Wait();
        _mqttClient.Dispose();
        _mqttServer.Dispose();
    }
}
