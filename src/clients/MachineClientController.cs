using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using valdano.clients.machine;
using MachineDataServiceTypes;
using Serilog;
using ILogger = Serilog.ILogger;
using Request = MachineDataServiceTypes.Messages.Request;
using Result = MachineDataServiceTypes.Messages.Result;


#nullable enable

namespace valdano.clients;

/// <summary>
/// Owns the machine client. It keeps a map from subscribed machine id to the request identifiers
/// waiting on it, and fans machine results out through events.
/// </summary>
public class MachineClientController : IDisposable
{
    private static ILogger Log => Serilog.Log.ForContext<MachineClientController>();
    /// <summary>
    /// Polls the client connection every second and raises InternalStatusChanged when the state
    /// flips.
    /// </summary>
    private Thread? _checkStatusThread;

    private bool _checkStatusThreadEnable = true;

    //<id, <identifier>>
    private readonly Dictionary<string, List<string>> _subscribedMachineIds = new();


    /// <summary>
    /// Null until StartAsync runs. Connected, Write, the status handler and Dispose all dereference
    /// it, so StartAsync must come first.
    /// </summary>
    private IMachineClient? _machineClient;

    private readonly Configurations.optionClasses.machineConnection.MachineOptions _machineOptions;

    /// <summary>
    /// This shows the current connection with the machine.
    /// </summary>
    public bool Connected => _machineClient.IsConnected;

    public MachineClientController(Configurations.optionClasses.machineConnection.MachineOptions machineOptions)
    {
        _machineOptions = machineOptions;
    }

    #region Event handling

    //A subscription is listened for. After that the status is forwarded back to the MDS through StatusChanged 
    public event EventHandler<MachineDataServiceStatus>? StatusChangedEventHandler
    {
        // A new listener gets the current status at once instead of waiting for the next change.
        // Every listener already attached gets that status again too.
        add
        {
            InternalStatusChanged += value;
            InternalStatusChanged?.Invoke(this, new MachineDataServiceStatus()
            {
                ClientType = _machineOptions.ClientType,
                Connected = _machineClient.IsConnected
            });
        }
        remove => InternalStatusChanged -= value;
    }
    //Invokes the new local StatusChangedEventHandler with the current MachineDataServiceStatus. 

    private event EventHandler<MachineDataServiceStatus>? InternalStatusChanged;

    //Sends the notification to the MDS that new MachineData is available.
    public event EventHandler<Result.DataResult>? NewMachineDataNotification;

    //Invokes the new local NewIDNotification with the when a new multirequest is sent
    public event EventHandler<List<string>>? NewIdWasRead;

    //Sends the OPC-UA alarm to the MDS service.
    public event EventHandler<Result.MachineAlarmMessage>? NewMachineMessageNotification;

    #endregion


    /// <summary>
    /// Creates the configured client, wires its events, starts it, then starts the status poller.
    /// </summary>
    public async Task StartAsync()
    {
        Log.Information("Starting up " + _machineOptions.ClientType);

        switch (_machineOptions.ClientType)
        {
            case ClientType.Mock:
                _machineClient = new MockClient(_machineOptions.ClientSpecificOptions.MockOptions);
                break;
            case ClientType.RealisticMock:
                _machineClient = new RealisticMockClient(_machineOptions.ClientSpecificOptions.RealisticMockOptions);
                break;
            case ClientType.Ctrl2Mqtt:
                _machineClient = new Ctrl2MqttClient(_machineOptions.MachineIp, _machineOptions.ClientSpecificOptions.Ctrl2MqttOptions);
                break;
            default:
                Log.Error("The client " + _machineOptions.ClientType +
                          " specified in the Settings is not supported. Shutting down");
                // An unknown client type ends the process with exit code 1.
                Environment.Exit(1);
                break;
        }

        //Assigns the eventhandlers to forward the subscribe/alarm.

        _machineClient.SubscriptionEventHandler += GotSubscribeMessage;
        // Handlers are attached before StartAsync, so no message that arrives during startup is
        // lost.
        _machineClient.MachineAlarmHandler += GotMachineAlarm;

        Log.Information("Starting up " + _machineOptions.ClientType);

        await _machineClient.StartAsync();

        // The poller starts with a disconnected state, so it reports once the client is connected.
        UpdateStatus();
    }

    //Forwards a write values to the specificied machine. 
    public void Write(Request.WriteRequest request)
    {
        foreach (var idWithValue in request.IdsWithValues)
        {
            // Every value is sent as its string form, so the client has to parse it back into the
            // node's type.
            _machineClient.Write(new Result.MachineResult(idWithValue.Key, idWithValue.Value.ToString()));
        }
    }

    //Manages the read request. They have to be forwarded to the machineClient
    public Result.DataResult? ReadItems(Request.DataRequest dataRequest)
    {
        if (dataRequest.RequestType != Request.RequestType.READ &&
            dataRequest.RequestType != Request.RequestType.MULTIREAD)
        {
            throw new ArgumentException("Request for read items invalid. Only read requests are allowed");
        }

        try
        {
            Log.Debug($"Trying to read {dataRequest.Ids.Count} items");
            var machineResults = _machineClient.ReadItems(dataRequest.Ids);
            // First() throws on an empty result. The catch below turns that into a null return.
            Log.Debug($"Read {machineResults.First().Value} from {machineResults.First().NodeId}");
            return new Result.DataResult(machineResults, DateTimeOffset.Now.ToUnixTimeMilliseconds(), dataRequest.Identifier);
        }
        catch (ArgumentException e)
        {
            Log.Warning("reading of request with identifier " + dataRequest.Identifier +
                        " failed. The Exception is " + e.Message);
        }
        catch (Exception e)
        {
            Log.Warning("reading of request with identifier " + dataRequest.Identifier +
                        " failed. The Exception is " + e.Message);
        }

        return null;
    }

    #region Brokering

    /// <summary>
    /// Exactly one machine id is expected; a request with none or several is dropped.
    /// </summary>
    public void Subscribe(Request.DataRequest dataRequest)
    {
        // The first identifier on an id creates a machine subscription. Later identifiers share it
        // and get an immediate read as their initial value.
        Log.Verbose("processing subscribe to identifier {A}", dataRequest.Identifier);

        if (dataRequest.Ids.Count != 1)
        {
            Log.Error("the subscribe request with identifier {A} is invalid. More then one machine id specified",
                dataRequest.Identifier);
            return;
        }

        // Acquire lock on `_subscribedMachineIds`, because we want to ensure that MQTT messages (see method `GotSubscribeMessage`) will be sent
        // only after the initial message has been sent back (see `PublishResultToHandler`)
        lock (_subscribedMachineIds)
        {
            Log.Verbose("processing subscribe enter lock");
            //Case, it does exists. Adds a new identifier
            if (_subscribedMachineIds.ContainsKey(dataRequest.Ids[0]))
            {
                //check if _subscribedIds contains identifier
                if (_subscribedMachineIds[dataRequest.Ids[0]].Contains(dataRequest.Identifier))
                {
                    Log.Information(
                        $"already subscribed to id {dataRequest.Ids[0]} with identifier {dataRequest.Identifier}. Request is dropped but republishing");
                    try
                    {
                        _machineClient.Republish(dataRequest.Ids[0]);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Exception when republishing {A}", dataRequest.Ids[0]);
                    }

                    return;
                }

                //adds the new identifier to the existing
                _subscribedMachineIds[dataRequest.Ids[0]].Add(dataRequest.Identifier);
                //read the first value
                var machineResult = _machineClient.ReadItems(dataRequest.Ids).First();
                var dataResult = new Result.DataResult(new() { machineResult },
                    DateTimeOffset.Now.ToUnixTimeMilliseconds(), dataRequest.Identifier);
                // This runs inside the lock, so GotSubscribeMessage cannot publish to this
                // identifier before its initial value goes out.
                PublishResultToHandler(dataResult);

                Log.Information(
                    $"added subscribe notification of id {dataRequest.Ids[0]} to identifier {dataRequest.Identifier} and notified the subscriber");
            }
            //case the id does not exist
            else
            {
                _subscribedMachineIds.Add(dataRequest.Ids[0],
                    new List<string>() { dataRequest.Identifier });
                //subscribe to machine
                var returnValue = _machineClient.Subscribe(dataRequest.Ids[0]);
                if (returnValue != ReturnValues.Success)
                {
                    // The entry is rolled back, so a failed subscribe leaves no id without a
                    // machine subscription.
                    _subscribedMachineIds.Remove(dataRequest.Ids[0]);
                    Log.Warning("failed to subscribe to id " + dataRequest.Ids[0] +
                                ". Request is dropped");
                }
                else
                {
                    Log.Information("created a new subscribe to id " + dataRequest.Ids[0]);
                }
            }
        }
    }

    /// <summary>
    /// The identifier "all" clears every identifier of the id but keeps the id and its machine
    /// subscription. Incoming values then go out with an empty identifier.
    /// </summary>
    public void Unsubscribe(Request.DataRequest dataRequest)
    {
        //safety check
        if (dataRequest.Ids.Count != 1)
        {
            Log.Warning("the subscribe request with identifier " + dataRequest.Identifier +
                        " is invalid. More then one machine id specified");
            return;
        }

        //Locking the Dict to prevent conflicts of SubscribedMachineIds
        lock (_subscribedMachineIds)
        {
            //Special case. Remove from all Id.
            if (dataRequest.Identifier.Equals("all") && _subscribedMachineIds.ContainsKey(dataRequest.Ids[0]))
            {
                _subscribedMachineIds[dataRequest.Ids[0]].Clear();
                Log.Information("Removed subscribe notification of id " + dataRequest.Ids[0] +
                                " from all identifiers");
            }
            //Normal way. Case, id and identifier exists
            else if (_subscribedMachineIds.ContainsKey(dataRequest.Ids[0]))
            {
                _subscribedMachineIds[dataRequest.Ids[0]].Remove(dataRequest.Identifier);
                // Only when the last identifier leaves is the machine subscription removed.
                if (_subscribedMachineIds[dataRequest.Ids[0]].Count.Equals(0))
                {
                    _subscribedMachineIds.Remove(dataRequest.Ids[0]);
                    _machineClient.Unsubscribe(dataRequest.Ids[0]);
                }

                Log.Information("Removed subscribe notification of id " + dataRequest.Ids[0] + " from identifier " +
                                dataRequest.Identifier);
            }
            //case, not exists 
            else
            {
                Log.Warning("Failed to unsubscribe: No subscribed machine id found.");
            }
        }
    }

    //handels the sub notification and forwards it to the broker
    private void GotSubscribeMessage(object? source, Result.MachineResult machineResult)
    {
        List<string> idList;
        lock (_subscribedMachineIds)
        {
            // If by chance the machine client implementation still sends subscribe messages, even
            // after we've terminated the subscription and removed its key in `_subscribedMachineIds`,
            // we need to check that and not access the dict with the given key anymore.
            if (!_subscribedMachineIds.ContainsKey(machineResult.NodeId))
            {
                // Values for an id with no entry trigger an unsubscribe. The check and the removal
                // hold the lock, so a subscription made meanwhile is not removed.
                var ret = _machineClient.Unsubscribe(machineResult.NodeId);
                Log.Information("got subscribe message for id " + machineResult.NodeId +
                                ", but no one is subscribed to it. Removing the subscribe");
                if (ret == ReturnValues.Success)
                {
                    _subscribedMachineIds.Remove(machineResult.NodeId);
                }
                else
                {
                    Log.Warning("failed to remove subscribe to id " + machineResult.NodeId);
                }

                return;
            }

            // `IdentifierList` is copied under the same lock as the check above, so the id cannot
            // go away in between. The updating (proper iteration process) itself runs without the
            // lock, because it takes longer and might block the initial answer and ignore the
            // answer; Subscribe or Unsubscribe may change the list itself meanwhile.
            idList = _subscribedMachineIds[machineResult.NodeId].ToList();
        }

        //only publishes to all identifiers if identifiers exists
        if (idList.Any())
        {
            //update the brokers state
            foreach (var identifier in idList)
            {
                var dataResult = new Result.DataResult(new() { machineResult },
                    DateTimeOffset.Now.ToUnixTimeMilliseconds(), identifier);
                PublishResultToHandler(dataResult);
            }
        }
        else
        {
            // An id left with no identifiers, as after "all", is still published, with an empty
            // identifier.
            var dataResult = new Result.DataResult(new() { machineResult }, DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                "");
            PublishResultToHandler(dataResult);
        }
    }

    //will publish the result to the broker
    private void PublishResultToHandler(Result.DataResult result)
    {
        NewMachineDataNotification?.Invoke(this, result);
    }

    /// <summary>
    /// async void: an exception here cannot be awaited by the caller.
    /// </summary>
    private async void GotMachineAlarm(object? source, Result.MachineAlarmMessage machineAlarmMessage)
    {
        // Error handling: Loop until the message can be sent to the MDS
        while (NewMachineMessageNotification == null)
        {
            // Blocks the calling thread, polling every 100 ms until a listener exists. With no
            // listener it never returns.
            Thread.Sleep(100);
        }

        NewMachineMessageNotification.Invoke(this, machineAlarmMessage);
    }

    #endregion

    #region UpdateHandling

    //updates the Status at startup and forwards it through the HealthChanged
    //&& status has changed
    public void UpdateStatus()
    {
        Log.Debug("starting to check on the machine client status");

        // Background thread, so it does not keep the process alive at shutdown.
        _checkStatusThread = new Thread(() =>
        {
            MachineDataServiceStatus oldStatus = new()
            {
                ClientType = _machineOptions.ClientType,
                Connected = false
            };
            while (_checkStatusThreadEnable)
            {
                var check = _machineClient.IsConnected;
                if (check != oldStatus.Connected)
                {
                    oldStatus.Connected = check;
                    InternalStatusChanged?.Invoke(this, oldStatus);
                }

                Thread.Sleep(1000);
            }
        });

        // Each call starts another poller thread, and only the last one is kept for Dispose.
        _checkStatusThread.IsBackground = true;
        _checkStatusThread.Start();
    }

    #endregion

    public void Dispose()
    {
        _checkStatusThreadEnable = false;
        // The thread gets at most 2 s to notice the flag, which covers one 1 s sleep.
        _checkStatusThread.Join(2000);
        _machineClient.Dispose();
    }
}
