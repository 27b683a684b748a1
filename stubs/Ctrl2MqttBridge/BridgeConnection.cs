// Replacement for the Ctrl2MqttBridge client library, which is not served. It holds only the members
// that Ctrl2MqttClient calls and does the work over MQTTnet 5, speaking the bridge topics that this
// service serves in its compatibility layer: <root>/read/<node> answered on <root>/readresult/<node>,
// <root>/write/<node> with the value as payload, <root>/subscribe/<node> answered on
// <root>/subscriptionnotification/<node>. It is compiled into the service, where the project's own
// MonitoredItem is visible.
using System.Collections.Concurrent;
using MQTTnet;
using MQTTnet.Protocol;
using valdano.clients;

namespace Ctrl2MqttBridge;

public class BridgeConnection
{
    private const string DefaultRootTopic = "ctrl2mqttbridge";
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    private readonly MqttQualityOfServiceLevel _qos;
    private readonly string _rootTopic;
    private readonly List<SubscriptionHelper> _subscriptions = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pendingReads = new();

    public static string MqttClientUsername { get; set; }
    public static string MqttClientPassword { get; set; }

    /// <summary>
    /// Raised with true once connected and subscribed, and with false on a disconnect.
    /// </summary>
    public event EventHandler<bool> ConnectionHandler;

    public bool IsConnected => _client.IsConnected;

    /// <param name="qos">the quality of service of every message to and from the bridge</param>
    /// <param name="rootTopic">the bridge's root topic; null for its default</param>
    /// <param name="topicSettingsFile">this replacement reads no topic settings file</param>
    public BridgeConnection(int qos, string rootTopic, string topicSettingsFile)
    {
        _qos = (MqttQualityOfServiceLevel)qos;
        _rootTopic = rootTopic ?? DefaultRootTopic;
        _client.ApplicationMessageReceivedAsync += OnMessageReceived;
        _client.DisconnectedAsync += _ =>
        {
            ConnectionHandler?.Invoke(this, false);
            return Task.CompletedTask;
        };
    }

    public async Task ConnectAsync(string ip, int port, string clientId)
    {
        var options = new MqttClientOptionsBuilder()
            .WithTcpServer(ip, port)
            .WithClientId(clientId)
            .WithCredentials(MqttClientUsername, MqttClientPassword)
            .Build();
        await _client.ConnectAsync(options);
        await _client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder()
            .WithTopicFilter($"{_rootTopic}/readresult/#", _qos)
            .WithTopicFilter($"{_rootTopic}/subscriptionnotification/#", _qos)
            .Build());

        // The bridge is asked again for every item that was monitored before.
        foreach (var item in MonitoredItemsOfAll())
        {
            await Send("subscribe", item.NodeId, "");
        }

        ConnectionHandler?.Invoke(this, true);
    }

    public void Disconnect()
    {
        if (_client.IsConnected)
        {
            Task.Run(() => _client.DisconnectAsync()).Wait();
        }
    }

    /// <summary>
    /// Reads the nodes and waits a bounded time for their answers; a node that is not answered in
    /// time is left out.
    /// </summary>
    public Dictionary<string, string> ReadNodes(string[] nodeIds)
    {
        var reads = nodeIds.Distinct().ToDictionary(nodeId => nodeId,
            nodeId => _pendingReads.GetOrAdd(Node(nodeId),
                _ => new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously)));
        Task.WaitAll(reads.Keys.Select(nodeId => Send("read", nodeId, "")).ToArray());
        Task.WaitAll(reads.Values.Select(read => read.Task).ToArray<Task>(), ReadTimeout);

        foreach (var read in reads)
        {
            _pendingReads.TryRemove(new KeyValuePair<string, TaskCompletionSource<string>>(Node(read.Key), read.Value));
        }

        return reads.Where(read => read.Value.Task.IsCompletedSuccessfully)
            .ToDictionary(read => read.Key, read => read.Value.Task.Result);
    }

    public void WriteNode(string nodeId, string value)
    {
        Send("write", nodeId, value).Wait();
    }

    public void AddMonitoredOPCItem(string nodeId, SubscriptionHelper subscription)
    {
        lock (_subscriptions)
        {
            if (!_subscriptions.Contains(subscription))
            {
                _subscriptions.Add(subscription);
            }
        }

        subscription.Add(nodeId);
        if (_client.IsConnected)
        {
            Send("subscribe", nodeId, "").Wait();
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _client.Dispose();
        }
    }

    private Task Send(string action, string nodeId, string payload)
    {
        return _client.PublishAsync(new MqttApplicationMessageBuilder()
            .WithTopic($"{_rootTopic}/{action}/{Node(nodeId)}")
            .WithPayload(payload)
            .WithQualityOfServiceLevel(_qos)
            .Build());
    }

    private Task OnMessageReceived(MqttApplicationMessageReceivedEventArgs e)
    {
        var topic = e.ApplicationMessage.Topic;
        var value = e.ApplicationMessage.ConvertPayloadToString() ?? "";
        if (topic.StartsWith($"{_rootTopic}/readresult/") &&
            _pendingReads.TryGetValue(Node(topic.Substring($"{_rootTopic}/readresult/".Length)), out var read))
        {
            read.TrySetResult(value);
        }
        else if (topic.StartsWith($"{_rootTopic}/subscriptionnotification/"))
        {
            var nodeId = Node(topic.Substring($"{_rootTopic}/subscriptionnotification/".Length));
            lock (_subscriptions)
            {
                _subscriptions.ForEach(subscription => subscription.Update(nodeId, value));
            }
        }

        return Task.CompletedTask;
    }

    private List<MonitoredItem> MonitoredItemsOfAll()
    {
        lock (_subscriptions)
        {
            return _subscriptions.SelectMany(subscription => subscription.MonitoredItems).ToList();
        }
    }

    /// <summary>
    /// The bridge's node ids may start with '/'; its topics name them without.
    /// </summary>
    internal static string Node(string nodeId) => nodeId.Trim('/');
}

/// <summary>
/// Keeps monitored items with their last value and raises DataChanged for each notification.
/// </summary>
public class SubscriptionHelper
{
    private readonly ConcurrentDictionary<string, MonitoredItem> _items = new();

    /// <param name="publishingInterval">in ms; this replacement passes each notification on at once</param>
    public SubscriptionHelper(int publishingInterval)
    {
    }

    public event EventHandler<MonitoredItem> DataChanged;

    public IEnumerable<MonitoredItem> MonitoredItems => _items.Values;

    internal void Add(string nodeId)
    {
        _items.TryAdd(BridgeConnection.Node(nodeId), new MonitoredItem { NodeId = nodeId, DisplayName = nodeId });
    }

    internal void Update(string node, string value)
    {
        if (_items.TryGetValue(node, out var item))
        {
            item.Value = value;
            DataChanged?.Invoke(this, item);
        }
    }
}
