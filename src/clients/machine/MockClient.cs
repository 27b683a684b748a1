/*
 * Simulates a machine with random values. After StartAsync, a 500 ms timer polls each subscribed
 * node id and raises SubscriptionEventHandler for readings that differ from the stored entry. The
 * constructor, independently of StartAsync, launches a loop that emits two alternating alarm
 * messages through MachineAlarmHandler. ReadMockData produces every value, choosing a generator by
 * the type the options name for that node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using valdano.Configurations.optionClasses.machineConnection;
using MachineDataServiceTypes.Messages.Result;
using Serilog;
using System.Globalization;
using Timer = System.Timers.Timer;

namespace valdano.clients.machine;

public class MockClient : IMachineClient
{
    private readonly MockOptions _mockOptions;
    /// <summary>
    /// Holds one entry per subscribed node id. Subscribe stores an empty value, and nothing in this
    /// class updates it.
    /// </summary>
    private readonly List<MachineResult> _subscribedItems = new List<MachineResult>();
    private readonly Random _random = new Random();
    private readonly Timer _subscriptionTimer;
    public bool IsConnected { get; } = true;

    /// <summary>
    /// Marked volatile so the background alarm loop sees Dispose clearing it.
    /// </summary>
    private volatile bool _sendMessages = true;
    private bool _onlyCreate = false;
    private bool _mockedMessage1Created = false;
    private bool _mockedMessage2Created = false;

    public int SubscribedItemsCount => _subscribedItems.Count;

    public event EventHandler<MachineAlarmMessage> MachineAlarmHandler;

    public event EventHandler<MachineResult> SubscriptionEventHandler;

    public MockClient(MockOptions options)
    {
        _mockOptions = options;
        _subscriptionTimer = new Timer(500);
        _subscriptionTimer.Elapsed += SubscriptionTimer_Elapsed;
        _subscriptionTimer.AutoReset = true;
        // Starts the alarm loop at construction, before StartAsync is called.
        new Task(GenerateMockNcuMessages).Start();
    }


    public Task StartAsync()
    {
        _subscriptionTimer.Start();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _subscriptionTimer.Dispose();
        // The loop checks this flag only at its top, so a pair already in progress may still be
        // raised after Dispose.
        _sendMessages = false;
    }

    private async void GenerateMockNcuMessages()
    {
        // Create Message
        while (_sendMessages)
        {
            // One cycle takes about 7.3 s: 5 s before the first alarm and 2.3 s before the second.
            await Task.Delay(5000);
            // With _onlyCreate false, each message alternates per cycle: Create first, then
            // Delete, then Create, tracked separately by its own flag.
            var alarmStatus = _onlyCreate ? MachineAlarmMessage.AlarmStatus.Create :
                _mockedMessage1Created ? MachineAlarmMessage.AlarmStatus.Delete :
                MachineAlarmMessage.AlarmStatus.Create;
            if (!_onlyCreate) _mockedMessage1Created = !_mockedMessage1Created;

            var mockedMessage = new MachineAlarmMessage()
            {
                Status = alarmStatus,
                Source = "nck",
                Area = "NCK > General Alarms",
                Id = 2001,
                Message = "PLC ist nicht hochgelaufen",
                Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString()
            };
            MachineAlarmHandler?.Invoke(this, mockedMessage);

            // Create second Message
            await Task.Delay(2300);
            var alarmStatus2 = _onlyCreate ? MachineAlarmMessage.AlarmStatus.Create :
                _mockedMessage2Created ? MachineAlarmMessage.AlarmStatus.Delete :
                MachineAlarmMessage.AlarmStatus.Create;
            if (!_onlyCreate) _mockedMessage2Created = !_mockedMessage2Created;

            var mockedMessage2 = new MachineAlarmMessage()
            {
                Status = alarmStatus2,
                Source = "nck",
                Area = "NCK > General Alarms",
                Id = 8084,
                Message = "Period 1 of the test license active remaining time 2000 h",
                Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString()
            };
            MachineAlarmHandler?.Invoke(this, mockedMessage2);
        }
    }

    private void SubscriptionTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Stopped during the pass so a slow pass cannot overlap the next tick, then restarted at
        // the end.
        _subscriptionTimer.Stop();
        if (_subscribedItems.Count > 0)
        {
            // Iterates a copy, so the enumerator is not walking the list that Subscribe and
            // Unsubscribe change.
            foreach (var mockedItem in _subscribedItems.ToList())
            {
                var mockedResult = ReadMockData(mockedItem.NodeId);
                // The stored entry keeps the empty value from Subscribe, so a non-empty reading
                // raises an event on every pass.
                if (mockedItem.Value != mockedResult.Value)
                {
                    SubscriptionEventHandler?.Invoke(this, new MachineResult(mockedItem.NodeId, mockedResult.Value));
                }
            }
        }

        _subscriptionTimer.Start();
    }

    public void Republish(string nodeId)
    {
        // Raises a fresh random reading whether or not the node is subscribed.
        var mockedResult = ReadMockData(nodeId);
        SubscriptionEventHandler?.Invoke(this, new MachineResult(nodeId, mockedResult.Value));
    }

    public ReturnValues Write(MachineResult toWrite)
    {
        // Written values are discarded, and reads stay random.
        return ReturnValues.Success;
    }

    public MachineResult Read(string nodeId)
    {
        return ReadMockData(nodeId);
    }

    public List<MachineResult> ReadItems(List<string> nodeIds)
    {
        List<MachineResult> mockedData = new List<MachineResult>();
        foreach (var nodeId in nodeIds)
        {
            mockedData.Add(ReadMockData(nodeId));
        }

        return mockedData;
    }

    public ReturnValues Subscribe(string nodeId)
    {
        // A duplicate id is rejected with AddSubscribeError. Ids are compared with ==, which is
        // case-sensitive.
        if (_subscribedItems.Find(id => id.NodeId == nodeId) != null) return ReturnValues.AddSubscribeError;
        _subscribedItems.Add(new MachineResult(nodeId, ""));
        return ReturnValues.Success;
    }

    public ReturnValues Unsubscribe(string nodeId)
    {
        var mockedItem = _subscribedItems.Find(id => id.NodeId == nodeId);
        // An unknown id gives RemoveSubscribeError.
        if (mockedItem == null) return ReturnValues.RemoveSubscribeError;
        _subscribedItems.Remove(mockedItem);
        return ReturnValues.Success;
    }

    private MachineResult ReadMockData(string nodeId)
    {
        // Nodes without a configured type get a random double in [0, 1) as invariant text, such as
        // "0.4271".
        var doSpecialDataMock = _mockOptions.SpecialMockedNodeIds.TryGetValue(nodeId, out var type);
        if (!doSpecialDataMock)
        {
            var genericResult = _random.NextDouble().ToString(CultureInfo.InvariantCulture).Replace(',', '.');
            return new MachineResult(nodeId, genericResult);
        }

        switch (type)
        {
            case "bool":
                return _random.Next(0, 2) == 0
                    ? new MachineResult(nodeId, "false")
                    : new MachineResult(nodeId, "true");
            case "double":
                var doubleResult = _random.NextDouble();
                // Unlike the other cases, this one passes the double itself rather than text.
                return new MachineResult(nodeId, doubleResult);
            case "int":
                // The upper bound of Next is exclusive, so ints run from 1 to 9999998 and bytes
                // from 0 to 254.
                var intResult = _random.Next(1, 9999999).ToString();
                return new MachineResult(nodeId, intResult);
            case "byte":
                var byteResult = (byte)_random.Next(0, 255);
                return new MachineResult(nodeId, byteResult);
            case "string":
                const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"; //could be shared for performance
                // Ten characters, each drawn at random from the 36 in chars.
                var stringResult = new string(Enumerable.Repeat(chars, 10).Select(s => s[_random.Next(s.Length)])
                    .ToArray());
                return new MachineResult(nodeId, stringResult);
            case "timestamp":
                // Current time as Unix milliseconds, prefixed with "ux#".
                var timestamp = "ux#" + DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString();
                return new MachineResult(nodeId, timestamp);
            // Unknown type names fall back to the generic random double text.
            default:
                var result = _random.NextDouble().ToString(CultureInfo.InvariantCulture).Replace(',', '.');
                return new MachineResult(nodeId, result);
        }
    }
}
