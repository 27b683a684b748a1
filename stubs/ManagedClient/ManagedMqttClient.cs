// Replacement for MQTTnet.Extensions.ManagedClient, which is not served for MQTTnet 5. It holds only
// the members that this service calls and does the managed client's work over MQTTnet 5's
// IMqttClient: StartAsync returns at once and connects in the background, trying again after the
// auto-reconnect delay while the connection is down; subscriptions are kept and sent again on every
// connect; EnqueueAsync queues a message and publishes it once connected.
using System.Collections.Concurrent;
using MQTTnet.Packets;

namespace MQTTnet.Extensions.ManagedClient;

public interface IManagedMqttClient : IDisposable
{
    bool IsConnected { get; }

    event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;

    event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;

    event Func<ConnectingFailedEventArgs, Task> ConnectingFailedAsync;

    event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

    Task StartAsync(ManagedMqttClientOptions options);

    Task StopAsync(bool cleanDisconnect = true);

    Task EnqueueAsync(MqttApplicationMessage applicationMessage);

    Task SubscribeAsync(IEnumerable<MqttTopicFilter> topicFilters);
}

public class ConnectingFailedEventArgs : EventArgs
{
    public ConnectingFailedEventArgs(Exception exception)
    {
        Exception = exception;
    }

    public Exception Exception { get; }
}

public class ManagedMqttClientOptions
{
    public TimeSpan AutoReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);

    public MqttClientOptions ClientOptions { get; set; }
}

public class ManagedMqttClientOptionsBuilder
{
    private readonly ManagedMqttClientOptions _options = new();

    public ManagedMqttClientOptionsBuilder WithAutoReconnectDelay(TimeSpan delay)
    {
        _options.AutoReconnectDelay = delay;
        return this;
    }

    public ManagedMqttClientOptionsBuilder WithClientOptions(MqttClientOptions clientOptions)
    {
        _options.ClientOptions = clientOptions;
        return this;
    }

    public ManagedMqttClientOptions Build() => _options;
}

public static class ManagedMqttClientFactoryExtensions
{
    public static IManagedMqttClient CreateManagedMqttClient(this MqttClientFactory factory)
    {
        return new ManagedMqttClient(factory.CreateMqttClient());
    }
}

public class ManagedMqttClient : IManagedMqttClient
{
    private readonly IMqttClient _client;
    private readonly List<MqttTopicFilter> _subscriptions = new();
    private readonly ConcurrentQueue<MqttApplicationMessage> _queue = new();
    private readonly SemaphoreSlim _queued = new(0);
    private CancellationTokenSource _running;

    public ManagedMqttClient(IMqttClient client)
    {
        _client = client;
    }

    public bool IsConnected => _client.IsConnected;

    public event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync
    {
        add => _client.ConnectedAsync += value;
        remove => _client.ConnectedAsync -= value;
    }

    public event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync
    {
        add => _client.DisconnectedAsync += value;
        remove => _client.DisconnectedAsync -= value;
    }

    public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync
    {
        add => _client.ApplicationMessageReceivedAsync += value;
        remove => _client.ApplicationMessageReceivedAsync -= value;
    }

    public event Func<ConnectingFailedEventArgs, Task> ConnectingFailedAsync;

    /// <summary>
    /// The library's managed client throws InvalidOperationException when started while already
    /// running; this stub starts a further connection loop on each call and keeps only the last
    /// token source.
    /// </summary>
    public Task StartAsync(ManagedMqttClientOptions options)
    {
        _running = new CancellationTokenSource();
        _ = Task.Run(() => MaintainConnectionAsync(options, _running.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(bool cleanDisconnect = true)
    {
        _running?.Cancel();
        if (cleanDisconnect && _client.IsConnected)
        {
            await _client.DisconnectAsync(new MqttClientDisconnectOptions(), CancellationToken.None);
        }
    }

    /// <summary>
    /// A null message is queued in this stub, while the library throws ArgumentNullException.
    /// </summary>
    public Task EnqueueAsync(MqttApplicationMessage applicationMessage)
    {
        _queue.Enqueue(applicationMessage);
        _queued.Release();
        return Task.CompletedTask;
    }

    public async Task SubscribeAsync(IEnumerable<MqttTopicFilter> topicFilters)
    {
        var filters = topicFilters.ToList();
        lock (_subscriptions)
        {
            _subscriptions.AddRange(filters);
        }

        // While disconnected, the filters are sent on the next connect.
        if (_client.IsConnected)
        {
            await _client.SubscribeAsync(new MqttClientSubscribeOptions { TopicFilters = filters }, CancellationToken.None);
        }
    }

    private async Task MaintainConnectionAsync(ManagedMqttClientOptions options, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            if (!_client.IsConnected && !await TryConnectAsync(options, token))
            {
                await Task.Delay(options.AutoReconnectDelay, token).ContinueWith(_ => { });
                continue;
            }

            // Publishes what is queued, in order; a message stays queued until it went out.
            while (_client.IsConnected && _queue.TryPeek(out var message))
            {
                try
                {
                    await _client.PublishAsync(message, token);
                    _queue.TryDequeue(out _);
                }
                catch (Exception)
                {
                    // Connected but refused (an invalid message, say): it can never go out.
                    if (_client.IsConnected && !token.IsCancellationRequested)
                    {
                        _queue.TryDequeue(out _);
                    }

                    break;
                }
            }

            await _queued.WaitAsync(TimeSpan.FromSeconds(1), token).ContinueWith(_ => { });
        }
    }

    private async Task<bool> TryConnectAsync(ManagedMqttClientOptions options, CancellationToken token)
    {
        try
        {
            await _client.ConnectAsync(options.ClientOptions, token);
            List<MqttTopicFilter> filters;
            lock (_subscriptions)
            {
                filters = _subscriptions.ToList();
            }

            if (filters.Count > 0)
            {
                await _client.SubscribeAsync(new MqttClientSubscribeOptions { TopicFilters = filters }, token);
            }

            return true;
        }
        catch (Exception e)
        {
            if (!token.IsCancellationRequested && ConnectingFailedAsync != null)
            {
                await ConnectingFailedAsync(new ConnectingFailedEventArgs(e));
            }

            return false;
        }
    }

    public void Dispose()
    {
        Task.Run(() => StopAsync()).Wait();
        _client.Dispose();
    }
}
