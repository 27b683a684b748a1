/*
 * Connects to a machine controller through an MQTT bridge and exposes it as an IMachineClient. The
 * constructor reads the bridge credentials and an optional host:port. It also routes changes from
 * the main SubscriptionHelper into MainSubscDataChanged and SubscriptionEventHandler, and forwards
 * the base connection handler to ConnectedChanged. StartAsync only arms a timer, and that timer
 * makes the first connection attempt and reconnects whenever the base reports no connection. Node
 * ids carry a leading slash inside the bridge and are reported to callers without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ctrl2MqttBridge;
using valdano.Configurations.optionClasses.machineConnection;
using MachineDataServiceTypes.Messages.Result;
using Serilog;

namespace valdano.clients.machine;

public class Ctrl2MqttClient : BridgeConnection, IMachineClient
{
    private string mqttIp = "192.168.214.241";
    private int mqttPort = 51883;

    /// <summary>
    /// Receives every subscribed node, and its DataChanged feeds both outward events. Dispose sets
    /// it to null, so Republish after disposal dereferences null and throws.
    /// </summary>
    private SubscriptionHelper _subscribeMain;
    
    private static ILogger logger => Log.ForContext<Ctrl2MqttClient>();
    
    /// <summary>
    /// Static, so these flags are shared by every instance whatever host it targets.
    /// </summary>
    private static bool pingalreadydone = false;
    private static bool pingstate = false;

    private static object lockDisconnect = new object();
    private static object lockClientConnect = new object();

    // Defines a timer that is used to check the status  
    // of the connection to the server. 
    private Timer t_Connection;
    private object t_ConnectionLock = new object();

    public event EventHandler<KeyValuePair<string, string>> MainSubscDataChanged;
    public event EventHandler<bool> ConnectedChanged;
    public event EventHandler<MachineResult> SubscriptionEventHandler;
    public event EventHandler<MachineAlarmMessage> MachineAlarmHandler;

    /// <summary>
    /// Credentials must contain a colon (user:password). Otherwise an error is logged and the
    /// static bridge credentials are left as they were. An _ip of host:port sets both values, and a
    /// bare host keeps the default port. A port that Convert cannot parse throws and is logged
    /// after the host was already set, so the host changes but the port stays at its default.
    /// </summary>
    public Ctrl2MqttClient(string _ip, Ctrl2MqttOptions options)
        : base(1, null, Path.Combine(".", "topicSettings.json"))
    {
        var credentials = options.Credentials;
        if (string.IsNullOrEmpty(credentials) || !credentials.Contains(':'))
        {
            logger.Error("CtrlConnection BridgeCredentials invalid");
        }
        else
        {
            BridgeConnection.MqttClientUsername = credentials.Split(':')[0];
            BridgeConnection.MqttClientPassword = credentials.Split(':')[1];
        }

        try
        {
            if (!string.IsNullOrEmpty(_ip))
            {
                if (_ip.Contains(":"))
                {
                    mqttIp = _ip.Split(':')[0];
                    mqttPort = Convert.ToInt32(_ip.Split(':')[1]);
                }
                else
                {
                    mqttIp = _ip;
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "error configuring ip to ctrlconnection");
        }

        _subscribeMain = new SubscriptionHelper(100);
        _subscribeMain.DataChanged += Subsc_Main_DataChanged;
        ConnectionHandler += CtrlConnection_ConnectionHandler;
    }
    
    /// <summary>
    /// Probes the broker by starting a TCP connect and waiting at most 100 ms. The result is
    /// whether the socket connected in that window. EndConnect runs only after a success, the using
    /// block closes the socket either way, and any exception yields false.
    /// </summary>
    public bool PingOK()
    {
        if (pingalreadydone && pingstate) return pingstate;

        try
        {
            using (var client = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                       System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp))
            {
                var result = client.BeginConnect(mqttIp, mqttPort, null, null);
                result.AsyncWaitHandle.WaitOne(100, true);
                pingstate = client.Connected;
                if (pingstate)
                    client.EndConnect(result);
            }

            return pingstate;
        }
        catch
        {
            return false;
        }
    }
    
    public Task StartAsync()
    {
        // Due time and period are both 10000 ms, so no connection is attempted until ten seconds
        // after start.
        t_Connection = new Timer(t_Connection_Callback, null, 10000, 10000);
        return Task.CompletedTask;
    }
    
    private void CtrlConnection_ConnectionHandler(object sender, bool e)
    {
        ConnectedChanged?.Invoke(sender, e);
    }

    private void t_Connection_Callback(Object state)
    {
        // Keeps a slow Connect from overlapping the next tick. Connect also locks on a separate
        // static object that is shared across instances.
        lock (t_ConnectionLock)
        {
            if (!IsConnected)
            {
                logger.Warning("CtrlConnection client is NOT connected.");
                Connect();
            }
        }
    }

    public void Connect()
    {
        lock (lockClientConnect)
        {
            try
            {
                logger.Debug("Ctrl connection startup...");
                if (!IsConnected)
                {
                    // Blocks the calling thread until the attempt finishes, and each attempt uses
                    // a fresh GUID-based client id.
                    ConnectAsync(mqttIp,mqttPort, $"hrimachine-{Guid.NewGuid().ToString()}").Wait();
                }
                else
                {
                    // Already connected, so the connected state is announced again to listeners.
                    ConnectedChanged?.Invoke(this, IsConnected);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at Debug level and swallowed, and the next timer tick tries
                // again.
                logger.Debug("Fehler beim connecten: " + ex.ToString());
            }
        }
    }

    /// <summary>
    /// Hides the base method so that null or empty ids are ignored instead of registered.
    /// </summary>
    private void AddMonitoredOPCItem(string nodeId, SubscriptionHelper subsc)
    {
        if (string.IsNullOrEmpty(nodeId))
            return;

        base.AddMonitoredOPCItem(nodeId, subsc);
    }

    private void Subsc_Main_DataChanged(object sender, MonitoredItem monitoredItem)
    {
        if (MainSubscDataChanged != null)
        {
            MainSubscDataChanged.Invoke(this, new KeyValuePair<string, string>(monitoredItem.NodeId, monitoredItem.Value));
        }

        // Strips the leading slash that Subscribe added: a node subscribed as "DB1.X" is stored as
        // "/DB1.X" and reported here as "DB1.X".
        SubscriptionEventHandler?.Invoke(this, new MachineResult()
        {
            NodeId = monitoredItem.NodeId.TrimStart('/'),
            Value = monitoredItem.Value
        });
    }

    public void Dispose()
    {
        Dispose(true);
    }
    
    /// <summary>
    /// Stops the timer with Change(-1, -1) before disposing it, so no new callback starts, then
    /// disconnects under a static lock. Base disposal runs even when disposing is false.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (lockDisconnect)
            {
                try
                {
                    if (_subscribeMain != null)
                    {
                        _subscribeMain = null;
                    }
                }
                catch { }

                try
                {
                    t_Connection?.Change(-1, -1);
                    t_Connection?.Dispose();
                }
                catch { }

                Disconnect();
            }
        }

        base.Dispose(disposing);
    }
    
    public ReturnValues Write(MachineResult toWrite)
    {
        // The value is sent as its ToString text, and Success is returned no matter what WriteNode
        // did.
        WriteNode(toWrite.NodeId, toWrite.Value.ToString());
        return ReturnValues.Success;
    }

    public List<MachineResult> ReadItems(List<string> nodeIds)
    {
        var data = ReadNodes(nodeIds.ToArray());
        // Trim removes slashes at both ends, so "/A/B/" becomes "A/B". A null read result gives an
        // empty list.
        return data is not null ? data.Select(x => new MachineResult{NodeId = x.Key.Trim('/'), Value = x.Value}).ToList() : new List<MachineResult>();
    }

    ReturnValues IMachineClient.Subscribe(string nodeId)
    {
        // Ensures exactly one added leading slash: "DB1.X" becomes "/DB1.X", and "/DB1.X" is kept
        // as is.
        var correctNodeId = nodeId.StartsWith("/") ? nodeId : "/" + nodeId;
        AddMonitoredOPCItem(correctNodeId, _subscribeMain);
        return ReturnValues.Success;
    }

    public ReturnValues Unsubscribe(string nodeId)
    {
        return ReturnValues.Success;
    }

    public void Republish(string nodeId)
    {
        // Matches ignore leading slashes, and each matching item raises one event carrying the
        // caller's nodeId. No match raises nothing.
        foreach (var monitoredItem in _subscribeMain.MonitoredItems.Where(x=>x.NodeId.TrimStart('/')==nodeId.TrimStart('/')))
        {
            SubscriptionEventHandler?.Invoke(this, new MachineResult()
            {
                NodeId = nodeId,
                Value = monitoredItem.Value
            });
        }
    }

    // Gibt true zurück, wenn die Verbindung zur SPS besteht
    bool IMachineClient.IsConnected => IsConnected;
}
