/*
 * Wraps an MQTTnet managed client. The constructor builds the connection options and wires the
 * connection and message events; StartClient connects, waits until the connection is up and then
 * starts a background health loop. Incoming messages are decoded to strings on worker tasks,
 * counted for the health check and raised through MessageReceived. Publishing enqueues messages
 * without waiting, and Subscribe records each topic so the health loop can tell whether silence
 * matters. Dispose stops the health loop before it disposes the underlying client.
 */
using valdano.clients.mqtt.handlers;
using valdano.Configurations.optionClasses.Main;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using Serilog;
using ILogger = Serilog.ILogger;

namespace valdano.clients.mqtt;


public class MqttClient : IDisposable
{
    /// <summary>
    /// Raised on a thread-pool task for each message with a non-blank topic, with the payload
    /// already decoded to text.
    /// </summary>
    public event MessageReceivedHandler MessageReceived;

    /*
     * Public properties
     * Only `IsConnected` exported.
     */

    public bool IsConnected => _mqttClient.IsConnected;
    /// <summary>
    /// Created once per instance; after start, the managed client queues outgoing messages and
    /// reconnects by itself.
    /// </summary>
    private readonly IManagedMqttClient _mqttClient = new MqttClientFactory().CreateManagedMqttClient();


    /// <summary>
    /// Raised with true on connect and false on disconnect, from the tasks started by the
    /// connection event handlers.
    /// </summary>
    public event EventHandler<bool>? ConnectedChanged;

    /*
     * Private subscribe properties
     */

    private readonly List<string> _subscribedTopics = new();

    /*
     * Private class properties
     * Most properties will be initialized by the constructor.
     */

    private readonly ILogger _log;
    private MqttOptions _mqttOptions;
    private readonly string _clientId;

    /// <summary>
    /// Milliseconds counted since the last health report. The loop adds the interval on each pass
    /// and resets the value to 0 once it reaches timeToSendUpdate.
    /// </summary>
    private int _lastHealthUpdateTime;
    /// <summary>
    /// Messages received in the current health interval. Receive tasks increment it atomically, and
    /// the health loop resets it to 0 after each report.
    /// </summary>
    private volatile int _dataPointsInInterval;
    private readonly ManagedMqttClientOptions _options;
    /// <summary>
    /// The running health loop, kept so that Dispose can wait for it.
    /// </summary>
    private Task? _threadTask;
    private readonly bool _silent;
    /// <summary>
    /// Keeps the health loop running, and stops CheckHealth from starting a second loop.
    /// </summary>
    private bool _checkingHealth = false;
    private bool _starting = false;

    #region Constructors

    public MqttClient(MqttOptions options, string clientId = "", ILogger logger = null, bool silent = false)
    {
        _mqttOptions = options;
        _silent = silent;
        _log = logger ?? Log.ForContext<MqttClient>();

        // An empty clientId gets a generated unique id with the machine-data-service- prefix.
        _clientId = clientId == "" ? $"machine-data-service-{Guid.NewGuid()}" : clientId;

        // Credentials and the broker endpoint come from MqttOptions; nothing connects until
        // StartClient is called.
        var mqttClientOptionsBuilder = new MqttClientOptionsBuilder()
            .WithClientId(_clientId)
            .WithCredentials(_mqttOptions.Username, _mqttOptions.Password)
            .WithTcpServer(_mqttOptions.BrokerIp, _mqttOptions.BrokerPort);
        // After a lost connection, the managed client waits 60 seconds before trying again.
        _options = new ManagedMqttClientOptionsBuilder()
            .WithAutoReconnectDelay(TimeSpan.FromSeconds(60))
            .WithClientOptions(mqttClientOptionsBuilder.Build())
            .Build();

        // Each connection event handler runs its callback inside Task.Run and hands that task back
        // to the client.
        _mqttClient.ConnectedAsync += e => Task.Run(() =>
        {
            OnConnected(e);
        });
        _mqttClient.DisconnectedAsync += e => Task.Run(() =>
        {
            OnDisconnected(e);
        });

        _mqttClient.ConnectingFailedAsync += e => Task.Run(() =>
        {
            OnConnectingFailed(e);
        });

        // Unlike the connection handlers, message handling is not awaited; see
        // OnApplicationMessageReceivedAsync.
        _mqttClient.ApplicationMessageReceivedAsync += OnApplicationMessageReceivedAsync;
    }

    /// <summary>
    /// Returns a completed task at once and does the work on a separate task, so MQTTnet can go on
    /// delivering while MessageReceived handlers run. Messages can therefore be handled
    /// concurrently and out of order.
    /// </summary>
    private Task OnApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        _ = Task.Run(() =>
            {
                _log.Verbose("mqtt message received on topic {A}", e.ApplicationMessage.Topic);

                try
                {
                    string topic = e.ApplicationMessage.Topic;

                    // Messages with a null, empty or whitespace topic are dropped without being
                    // counted.
                    if (string.IsNullOrWhiteSpace(topic))
                    {
                        return;
                    }

                    var payload = "";
                    try
                    {
                        // A null conversion result also becomes an empty string, so subscribers
                        // always get a non-null payload.
                        payload = e.ApplicationMessage.ConvertPayloadToString() ?? "";
                    }
                    catch (ArgumentNullException)
                    {
                        _log.Debug("Payload {A} could not be decoded to a string. Using empty payload",
                            e.ApplicationMessage.Payload);
                        payload = "";
                    }

                    // Counted only after decoding, just before the event is raised; the health
                    // loop reads this counter and resets it.
                    Interlocked.Increment(ref _dataPointsInInterval);

                    MessageReceived?.Invoke(this, new MessageReceivedArgs(topic, payload));
                }
                catch (Exception ex)
                {
                    // Exceptions thrown by subscribers are caught here and only their message is
                    // logged. The continuation below sees a faulted task only if the logging
                    // itself throws.
                    _log.Error(ex.Message);
                }
            }).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    Log.Error(task.Exception, "exception in app message received task");
                }
            })
            .ConfigureAwait(false);
        return Task.CompletedTask;
    }

    #endregion
    
    /// <summary>
    /// This should be awaited.
    /// </summary>
    public async Task<string> StartClient(int maxZeroMessageIntervals = -1)
    {
        // StartAsync only starts the managed client; the loop below polls once a second, with no
        // timeout, until the connection is up.
        await _mqttClient.StartAsync(_options);

        while (!_mqttClient.IsConnected)
        {
            await Task.Delay(1000);
        }

        Log.Information("Mqtt Client is connected");

        // Checks every 5 s and reports every 5 s. A maxZeroMessageIntervals of -1, the default,
        // turns off restarts after silent intervals.
        CheckHealth(5000, timeToSendUpdate: 5000, maxZeroMessageIntervalsBeforeReconnecting: maxZeroMessageIntervals);

        return _clientId;
    }

    private void CheckHealth(int interval = 5_000, int timeToSendUpdate = 5_000,
        int maxZeroMessageIntervalsBeforeReconnecting = -1)
    {
        // A second call returns here, so only one loop runs per instance.
        if (_checkingHealth)
        {
            return;
        }

        _checkingHealth = true;

        _log.Debug("Mqtt Client is starting Health Check Background Process");
        
        // Trace with StartClient's values: the counter starts at 0, so the first pass skips the
        // report and raises the counter to 5000. On the second pass 5000 >= 5000 gives a report,
        // then the counter drops to 0 and goes back to 5000. From then on every pass reports,
        // about every 5 s.
        _threadTask = Task.Run(async () =>
        {
            int zeroMessageCount = 0;
            while(_checkingHealth)
            {
                if (_mqttClient.IsConnected)
                {
                    if (_lastHealthUpdateTime >= timeToSendUpdate)
                    {
                        _log.Debug($"Mqtt Connection healthy. Received {_dataPointsInInterval} payloads in the last {_lastHealthUpdateTime / 1000} seconds");

                        // An interval with no messages lengthens the silent streak; any message
                        // resets it.
                        if (_dataPointsInInterval == 0)
                            zeroMessageCount++;
                        else
                            zeroMessageCount = 0;
                        
                        // With no subscriptions, silence is expected and no restart is considered,
                        // although the streak still counts up.
                        if(_subscribedTopics.Count == 0)
                        {
                            _log.Information($"skipping zero message check. client is subscribed to {_subscribedTopics.Count} topics.");
                        }
                        else if (zeroMessageCount >= maxZeroMessageIntervalsBeforeReconnecting && maxZeroMessageIntervalsBeforeReconnecting != -1)
                        {
                            // For example, 3 silent intervals of 5000 ms in a row give 15 s. The
                            // count starts again after each restart.
                            _log.Warning($"Mqtt client did not receive any messages for the last {zeroMessageCount * interval / 1000} seconds for {_subscribedTopics.Count} topics. Restarting the client.");
                            // The restart reuses the same options, and the streak then starts
                            // again from zero.
                            await _mqttClient.StopAsync(true);
                            await _mqttClient.StartAsync(_options);
                            zeroMessageCount = 0;
                        }

                        // Both values are reset together, so the next report covers only the new
                        // interval.
                        _lastHealthUpdateTime = 0;
                        _dataPointsInInterval = 0;
                    }
                } else
                {
                    Log.Information("MQTT client is not connected. Skipping Health udpate");
                }

                // While the client is disconnected the counter still grows, so a report is due on
                // the first pass after reconnecting.
                _lastHealthUpdateTime += interval;
                
                await Task.Delay(interval);
            }
        });
    }

    public async Task SubscribeToRequestTopic()
    {
        var topic = $"{_mqttOptions.GeneralMachineDataServiceTopic}/{_mqttOptions.RequestTopic}";
        // The trailing # wildcard makes every subtopic below the request topic arrive here.
        await Subscribe(topic + "/#", silent: true);
    }

    public async Task SubscribeToTraceTopic()
    {
        await Subscribe(
            _mqttOptions.GeneralMachineDataServiceTopic + "/" + _mqttOptions.TraceTopic + "/#", silent: true);
    }

    public async Task SubscribeToCtrl2MqttTopic()
    {
        // Four separate wildcard subscriptions, each awaited in turn and each recorded for the
        // health check.
        await Subscribe(_mqttOptions.Ctrl2MqttTopic + "/read/#", silent: true);
        await Subscribe(_mqttOptions.Ctrl2MqttTopic + "/write/#", silent: true);
        await Subscribe(_mqttOptions.Ctrl2MqttTopic + "/readmultiple/#", silent: true);
        await Subscribe(_mqttOptions.Ctrl2MqttTopic + "/subscribe/#", silent: true);
    }

    /// <summary>
    /// constructs the correct topic with the machineId at the end
    /// </summary>
    /// <param name="machineId"></param>
    /// <param name="payload"></param>
    public void PublishWithMachineIdStructure(string machineId, string payload)
    {
        // Results by machine id go under machine-data and are retained, so a new subscriber
        // receives the last value; results by identifier under request-id are not retained.
        PublishWithResultStructure(machineId, payload, "machine-data", retained: true);
    }

    /// <summary>
    /// construct the correct topic with the identifier at the end
    /// </summary>
    /// <param name="machineId"></param>
    /// <param name="payload"></param>
    public void PublishWithIdentifierStructure(string machineId, string payload)
    {
        PublishWithResultStructure(machineId, payload, "request-id", retained: false);
    }

    /// <summary>
    /// constructs the topic {general topic}/{result topic}/{specificSubtopic} + topicTail
    /// </summary>
    /// <param name="topicTail"> A topic ending</param>
    /// <param name="payload"></param>
    /// <param name="specificSubtopic"></param>
    /// <param name="retained"></param>
    public void PublishWithResultStructure(
        string topicTail,
        string payload,
        string specificSubtopic,
        bool retained = true
    )
    {
        // the general base topic with the specific topic and topicTail if one exists. Since there could be yet another endt for the topic. And correct forward slashes
        if (topicTail == "")
        {
            // An empty tail leaves the topic ending at the subtopic, with slashes trimmed from
            // both ends of the subtopic.
            topicTail = $"{_mqttOptions.GeneralMachineDataServiceTopic}/{_mqttOptions.ResultTopic}/{specificSubtopic.Trim('/')}"; 
        }
        else
        {
            // ensure that topic tail starts with / 
            if (!topicTail.StartsWith("/"))
            {
                topicTail = "/" + topicTail;
            }
            // Slashes are trimmed from both ends of the subtopic and the tail, so subtopic
            // /request-id/ with tail /abc/ gives {general}/{result}/request-id/abc.
            topicTail = $"{_mqttOptions.GeneralMachineDataServiceTopic}/{_mqttOptions.ResultTopic}/{specificSubtopic.Trim('/')}/{topicTail.Trim('/')}";
        }
        
        Publish(topicTail, payload, retain:retained);
    }

    /// <summary>
    /// qos is cast straight to MqttQualityOfServiceLevel, so 0, 1 and 2 mean at most once, at least
    /// once and exactly once. The method returns before the message is queued, and a failure shows
    /// up only as the warning the continuation logs.
    /// </summary>
    public void Publish(string topic, string message, int qos = 1, bool retain = true)
    {
        //enqueue appMessage instead of waiting for it to publish. This way the system does not need to wait. 
        _mqttClient.EnqueueAsync(new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(message)
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qos)
                .WithRetainFlag(retain)
                .Build())
            .ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    Log.Warning(task.Exception, "exception publishing {A} on topic {B}", message, topic);
                }
                else
                {
                    Log.Debug("published {A} on topic {B}", message, topic);
                }
            })
            .ConfigureAwait(false);
    }

    private async Task Subscribe(string topic, int qos = 1, bool silent = false)
    {
        if (!silent)
        {
            _log.Information("Subscribing to " + topic);
        }
        else
        {
            _log.Debug("Subscribing to " + topic);
        }

        // If SubscribeAsync throws, the exception reaches the caller and the topic is not
        // recorded.
        await _mqttClient.SubscribeAsync(new[]
        {
            new MqttTopicFilterBuilder()
                .WithTopic(topic)
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qos)
                .Build()
        });

        // The topic is added after every successful subscribe, so subscribing to the same topic
        // twice lists it twice; the health loop only checks whether the count is zero.
        _subscribedTopics.Add(topic);
    }

    private void OnConnected(MqttClientConnectedEventArgs obj)
    {
        ConnectedChanged?.Invoke(this, true);
        _log.Information($"Mqtt Client {_clientId} Successfully connected");
        _starting = false;
    }

    private void OnConnectingFailed(ConnectingFailedEventArgs obj)
    {
        // Only logs; the managed client retries by itself after its reconnect delay.
        _log.Warning("Mqtt Client Could not connect to broker. Trying to reconnect");
    }

    /// <summary>
    /// This should be called when closing the MDS and if the client should be turned of without shutting down the application.
    /// </summary>
    public void Dispose()
    {
        // Clearing the flag ends the health loop after its current delay, so Wait can block for up
        // to one interval, about 5 s with StartClient's values, or longer while a restart is
        // running.
        _checkingHealth = false;
        _threadTask?.Wait();
        _threadTask?.Dispose();

        _mqttClient?.Dispose();
    }

    private void OnDisconnected(MqttClientDisconnectedEventArgs obj)
    {
        // Raises false for every disconnect, including the ones caused by health-loop restarts.
        ConnectedChanged?.Invoke(this, false);
        _log.Information("Mqtt Client disconnected");
    }
}
