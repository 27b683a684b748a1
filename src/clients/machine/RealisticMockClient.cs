/*
 * Replays recorded machine data from CSV files as if it came from a live controller. StartAsync
 * loads every CSV in the configured folder as a dataset, first copying a default template there if
 * none exist. It then advances one record per RecordInterval tick. After each advance, subscribed
 * addresses are re-read from the current record, and SubscriptionEventHandler fires only for
 * changed values. Datasets play one after another and wrap around to the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Timers;
using valdano.Configurations.optionClasses.machineConnection;
using MachineDataServiceTypes.Messages.Result;
using valdano.Payloads.Mock;
using Timer = System.Timers.Timer;

namespace valdano.clients.machine;

public class RealisticMockClient : IMachineClient
{
    #region Private Fields

    /// <summary>
    /// The template path comes from DEFAULT_DATASET_FILE_PATH, falling back to a path relative to
    /// the working directory. It is read once per process.
    /// </summary>
    private static readonly string DefaultDatasetFilePath = System.Environment.GetEnvironmentVariable("DEFAULT_DATASET_FILE_PATH") ?? "./Configurations/Default/MockData/sample.csv.tpl";

    private static ILogger Log => Serilog.Log.ForContext<RealisticMockClient>();

    private readonly RealisticMockOptions _realisticMockOptions;
    private readonly List<RealistMockDataset> _datasets = [];

    private Timer _recordIntervalTimer; 
    /// <summary>
    /// Null until StartAsync runs. Read, ReadItems and Subscribe dereference _currentRecord, so
    /// calling them earlier throws a NullReferenceException.
    /// </summary>
    private RealistMockDataset _currentDataset;
    private RealisticMockRecord _currentRecord;
    /// <summary>
    /// Keyed by address. Each entry's Value holds the last value reported and is used for change
    /// detection.
    /// </summary>
    private readonly ConcurrentDictionary<string, MachineResult> _subscribedItems = new();

    /// <summary>
    /// Serializes change passes triggered by the timer and by Write.
    /// </summary>
    private readonly object _lock = new();
    #endregion

    public event EventHandler<MachineResult> SubscriptionEventHandler;

    public event EventHandler<MachineAlarmMessage> MachineAlarmHandler;

    public RealisticMockClient(RealisticMockOptions options)
    {
        _realisticMockOptions = options;
    }

    public bool IsConnected => true;

    public int SubscribedItemsCount => 0;

    public Task StartAsync()
    {
        Initialize();

        // Initialize either leaves at least one dataset or throws, so index 0 exists here.
        _currentDataset = _datasets[0];
        _currentRecord = GetNextRecord();
        // RecordInterval is taken in milliseconds, as System.Timers.Timer expects.
        _recordIntervalTimer = new Timer(_realisticMockOptions.RecordInterval);
        _recordIntervalTimer.Elapsed += HandleNewRecord;
        _recordIntervalTimer.AutoReset = true;
        _recordIntervalTimer.Enabled = true;

        return Task.CompletedTask;
    }
    
    public void Dispose()
    {
        Log.Debug($"Disposing {nameof(RealisticMockClient)}");
        _recordIntervalTimer?.Stop();
        _recordIntervalTimer?.Dispose();
        Log.Debug($"Disposed {nameof(RealisticMockClient)}");
    }

    #region Private Methods

    private void HandleNewRecord(object sender, ElapsedEventArgs e)
    {
        // Stopped while the record advances and subscribers are notified, so ticks cannot overlap.
        _recordIntervalTimer.Stop();
        _currentRecord = GetNextRecord();
        HandleDataChanged();
        _recordIntervalTimer.Start();
    }

    private void HandleDataChanged()
    {
        lock (_lock)
        {
            foreach (var subscribedItem in _subscribedItems.Values)
            {
                var result = Read(subscribedItem.NodeId);

                // Stored "5" with new "5" raises nothing, stored "5" with new "6" raises an event,
                // and stored null with new "7" raises an event.
                if (subscribedItem.Value != null && !subscribedItem.Value!.Equals(result.Value))
                {
                    SubscriptionEventHandler?.Invoke(this, result);
                }
                else if (subscribedItem.Value == null && result.Value != null)
                {
                    SubscriptionEventHandler?.Invoke(this, result);
                }

                // The value is stored even when no event fires, so the next pass compares against
                // the latest value.
                subscribedItem.Value = result.Value;
            }
        }
    }
    #endregion
    public void Republish(string nodeId)
    {
        var value = Read(nodeId);
        SubscriptionEventHandler?.Invoke(this, value);
    }

    private RealisticMockRecord GetNextRecord()
    {
        RealisticMockRecord record = null;
        try
        {
            // An exhausted dataset may show up as null or as ArgumentOutOfRangeException, and both
            // lead to the switch below.
            record = _currentDataset.GetNextRecord(); 
        }
        catch (System.ArgumentOutOfRangeException) { }

        if (record == null)
        {
            _currentDataset.Reset();
            Log.Debug("No more datasets available. Restarting from beginning.");
            // Moves to the next dataset and wraps around: with datasets A and B, an exhausted A
            // gives B and an exhausted B gives A. A single dataset restarts itself after Reset.
            var currentDatasetIndex = _datasets.IndexOf(_currentDataset);
            if (currentDatasetIndex + 1 < _datasets.Count)
            {
                _currentDataset = _datasets[currentDatasetIndex + 1];
            }
            else
            {
                _currentDataset = _datasets[0];
            }

            Log.Information("Set up dataset " + _currentDataset.FilePath);
            record = _currentDataset.GetNextRecord();
        }

        return record;
    }

    #region Init
    private void Initialize()
    {
        Log.Information("Initializing RealisticMockClient");

        var datasetsDirectory = _realisticMockOptions.MockDataFolder;
        // Creates the folder if it is missing, so that GetFiles does not throw.
        if (!System.IO.Directory.Exists(datasetsDirectory))
        {
            Log.Information("Creating directory " + datasetsDirectory);
            System.IO.Directory.CreateDirectory(datasetsDirectory);
        }

        // read data from csv files
        var datasetFiles = System.IO.Directory.GetFiles(datasetsDirectory, "*.csv");
        Log.Information($"Found {datasetFiles.Length} csv files in {datasetsDirectory}");
        
        if (datasetFiles.Length == 0)
        {
            var defaultDatasetFilePath = System.IO.Path.GetFullPath(DefaultDatasetFilePath);
            // Removes ".tpl" from the file name, so "sample.csv.tpl" is copied as "sample.csv"
            // into the data folder.
            var datasetPath = System.IO.Path.Combine(datasetsDirectory, System.IO.Path.GetFileName(defaultDatasetFilePath).Replace(".tpl", ""));
            Log.Information("Copying default dataset " + defaultDatasetFilePath + " to " + datasetPath);
            try
            { 
                System.IO.File.Copy(defaultDatasetFilePath, datasetPath);
            }
            catch (Exception e)
            {
                Log.Error("Error copying default dataset: " + e.Message);
                // Rethrows, so StartAsync fails when no dataset can be provided.
                throw;
            }

            datasetFiles = [datasetPath];
        }
        
        foreach (var file in datasetFiles)
        {
            // Every dataset gets the same delimiter and the configured DMC and tool id addresses.
            _datasets.Add(new RealistMockDataset(file, _realisticMockOptions.CsvDelimiter, _realisticMockOptions.DmcAddress, _realisticMockOptions.ToolIdAddress));
        }
    }
    #endregion

    #region Common

    private MachineResult Read(string machineAddress)
    {
        return new MachineResult(machineAddress, _currentRecord.GetValue(machineAddress));
    }

    public List<MachineResult> ReadItems(List<string> nodeIds)
    {
        List<MachineResult> results = [];
        foreach (var nodeId in nodeIds)
        {
            results.Add(new MachineResult(nodeId, _currentRecord.GetValue(nodeId)));
        }

        return results;
    }

    public ReturnValues Subscribe(string machineAddress)
    {
        // Stores the current value and raises it at once, so a new subscriber gets an initial
        // value and later events come only on change. Subscribing again replaces the stored entry.
        var item = Read(machineAddress);
        if (_subscribedItems.ContainsKey(machineAddress))
        {
            _subscribedItems[machineAddress] = item;
        }
        else
        {
            _subscribedItems.TryAdd(machineAddress, item);
        }
        SubscriptionEventHandler?.Invoke(this, item);
        return ReturnValues.Success;
    }

    public ReturnValues Unsubscribe(string machineAddress)
    {
        // ConcurrentDictionary allows removal while it is being enumerated.
        foreach (var subscriber in _subscribedItems.Where(x => x.Value.NodeId == machineAddress))
        {
            _subscribedItems.TryRemove(subscriber.Key, out _);
        }
        return ReturnValues.Success;
    }

    public ReturnValues Write(MachineResult toWrite)
    {
        // write data to all datasets
        foreach (var dataset in _datasets)
        {
            foreach (var record in dataset.Records)
            {
                // Slashes at both ends are trimmed first. Every record of every dataset gets the
                // value, so it holds across record advances and dataset switches.
                record.SetValue(toWrite.NodeId.Trim('/'), toWrite.Value);
            }
        }

        // Pushes the written value to subscribers immediately rather than on the next tick.
        HandleDataChanged();

        return ReturnValues.Success;
    }
    #endregion
}
