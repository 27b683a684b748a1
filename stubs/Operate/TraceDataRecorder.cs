// Plain stand-in for the trace recorder of the controller vendor's Operate services, a device SDK
// that can't be had here. It records from no controller: it only keeps the steps in order, so that
// TraceRecorder compiles and runs. Setup takes the trace configuration as XML, Start needs a setup,
// and Stop reports the recording as XML and completes it.
using System.Xml.Linq;

namespace Siemens.Sinumerik.Operate.Services;

public enum TraceDataRecorderState
{
    Idle,
    SetUp,
    Recording,
    Stopped
}

public class TraceDataRecorderError
{
    public string Message { get; set; }
}

public class TraceDataRecorderBinData
{
}

public delegate void StateChanged(TraceDataRecorderState state);

public delegate void DataCollectionCompleted();

public delegate void DataCollectionAborted(TraceDataRecorderError error);

public delegate void NewXmlData(string xmlData);

public class TraceDataRecorder : IDisposable
{
    private StateChanged _stateChanged;
    private DataCollectionCompleted _completed;
    private DataCollectionAborted _aborted;
    private NewXmlData _newXmlData;
    private XElement _setup;
    private DateTime _started;
    private TraceDataRecorderState _state = TraceDataRecorderState.Idle;

    public bool ReportsXml { get; set; }


    public void Subscribe(StateChanged stateChanged) => _stateChanged += stateChanged;

    public void Subscribe(DataCollectionCompleted completed, DataCollectionAborted aborted)
    {
        _completed += completed;
        _aborted += aborted;
    }

    public void Subscribe(NewXmlData newXmlData) => _newXmlData += newXmlData;

    public void UnSubscribe(NewXmlData newXmlData) => _newXmlData -= newXmlData;

    public void Setup(string xml)
    {
        if (_state == TraceDataRecorderState.Recording)
            throw new InvalidOperationException("a trace is recording");

        _setup = XElement.Parse(xml);
        SetState(TraceDataRecorderState.SetUp);
    }

    public void Start()
    {
        if (_state != TraceDataRecorderState.SetUp && _state != TraceDataRecorderState.Stopped)
            throw new InvalidOperationException("the trace is not set up");

        _started = DateTime.UtcNow;
        SetState(TraceDataRecorderState.Recording);
    }

    public void Stop()
    {
        if (_state != TraceDataRecorderState.Recording)
            throw new InvalidOperationException("no trace is recording");

        SetState(TraceDataRecorderState.Stopped);
        if (ReportsXml)
        {
            var recording = new XElement("traceData", new XAttribute("start", _started.ToString("O")),
                new XAttribute("stop", DateTime.UtcNow.ToString("O")), _setup);
            _newXmlData?.Invoke(recording.ToString(SaveOptions.DisableFormatting));
        }

        _completed?.Invoke();
    }

    private void SetState(TraceDataRecorderState state)
    {
        _state = state;
        _stateChanged?.Invoke(state);
    }

    public void Dispose()
    {
        if (_state == TraceDataRecorderState.Recording)
            _aborted?.Invoke(new TraceDataRecorderError { Message = "the recorder was disconnected" });

        _state = TraceDataRecorderState.Idle;
    }
}
