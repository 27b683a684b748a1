/*
 * Wraps a Sinumerik Operate TraceDataRecorder. Each command calls the recorder and reports through
 * SendAction as a sub-topic and payload: "response" with the step name on success, "exception"
 * with the error text and stack trace on failure. Init must come first, since it creates the
 * recorder and subscribes the callbacks for state, completion, abort and XML data. Setup, Start,
 * Stop or UseXml called earlier hit a null recorder, and that failure is reported as an exception.
 * In MachineDataService, SendAction is PublishTraceResult, so each sub-topic becomes the last
 * segment of the trace topic.
 */
using Newtonsoft.Json;
using Serilog;
using SLog = Serilog.Log;
using Siemens.Sinumerik.Operate.Services;
using System;

namespace valdano
{
    public class TraceRecorder : IDisposable
    {
        /// <summary>
        /// Null until Init and again after Disconnect.
        /// </summary>
        private TraceDataRecorder trace;
		private static ILogger Log => SLog.ForContext<TraceRecorder>();

		/// <summary>
		/// Called with a sub-topic such as "response", "state" or "exception", followed by the
		/// payload text.
		/// </summary>
		public Action<string, string> SendAction { get; set; }
		public TraceRecorder(Action<string, string> sendAction)
        {
            this.SendAction = sendAction;
            Log.Information("TraceRecorder constructed");
        }

        /// <summary>
        /// Each call creates a new recorder. ReportsXml is switched on before the XML data handler
        /// is subscribed.
        /// </summary>
        public void Init()
        {
            Log.Information("TraceRecorder Init");
            try
            {
                trace = new TraceDataRecorder();
                trace.Subscribe(new StateChanged(OnNewState));
                trace.Subscribe(new DataCollectionCompleted(OnTraceCompleted), new DataCollectionAborted(OnTraceAborted));
                trace.ReportsXml = true;
                trace.Subscribe(new NewXmlData(OnNewXmlData));
                this.SendAction.Invoke("response", "initialized");
                Log.Information("TraceRecorder Init done");
            }
            catch (Exception e)
            {
                Log.Error(e, $"TraceRecorder Init Exception");
                // The payload combines the step name, the exception text and its stack trace,
                // separated by a newline.
                this.SendAction.Invoke("exception", "init: " + e.ToString() + Environment.NewLine + e.StackTrace);
            }
        }

        /// <summary>
        /// Works before Init as well. It always reports "disconnected" and leaves the recorder
        /// null.
        /// </summary>
        public void Disconnect()
        {
            trace?.Dispose();
            trace = null;
            this.SendAction.Invoke("response", "disconnected");
            Log.Information("TraceRecorder successfully Disconnected");
        }

        public void Setup(string xml)
        {
            try
            {
                // The XML comes from the SetupTrace request's xml field.
                trace.Setup(xml);
                this.SendAction.Invoke("response", "setup");
                Log.Information("TraceRecorder Setup done");
            }
            catch (Exception e)
            {
                Log.Error(e, $"TraceRecorder Setup Exception");
                this.SendAction.Invoke("exception", "setup: " + e.ToString() + Environment.NewLine + e.StackTrace);
            }
        }

        public void Start()
        {
            try
            {
                trace.Start();
                this.SendAction.Invoke("response", "started");
                Log.Information("TraceRecorder started");
            }
            catch (Exception e)
            {
                Log.Error(e, $"TraceRecorder Start Exception");
                this.SendAction.Invoke("exception", "start: " + e.ToString() + Environment.NewLine + e.StackTrace);
            }
        }

        public void Stop()
        {
            try
            {
                trace.Stop();
                this.SendAction.Invoke("response", "stopped");
                Log.Information("TraceRecorder successfully stopped");
            }
            catch (Exception e)
            {
                Log.Error(e, $"TraceRecorder Stop Exception");
                this.SendAction.Invoke("exception", "stop: " + e.ToString() + Environment.NewLine + e.StackTrace);
            }
        }

        /// <summary>
        /// The XML handler is unsubscribed, the flag is changed, and the handler is subscribed
        /// again. The reply reads, for example, "usexml=True".
        /// </summary>
        public void UseXml(bool useXml)
        {
            try
            {
                trace.UnSubscribe(new NewXmlData(OnNewXmlData));
                trace.ReportsXml = useXml;
                trace.Subscribe(new NewXmlData(OnNewXmlData));
                this.SendAction.Invoke("response", $"usexml={trace.ReportsXml}");
                Log.Information("TraceRecorder setup to use xml: " + useXml.ToString());
            }
            catch (Exception e)
            {
                Log.Error(e, $"TraceRecorder UseXml Exception");
                this.SendAction.Invoke("exception", "usexml: " + e.ToString() + Environment.NewLine + e.StackTrace);
            }
        }

        private void OnNewState(TraceDataRecorderState state)
        {
            // Each recorder state change is sent under "state" as the state's text.
            this.SendAction.Invoke("state", state.ToString());
        }

        private void OnTraceCompleted()
        {
            Log.Debug("TraceRecorder completed");
            // Completion is reported with payload "True".
            this.SendAction.Invoke("completed", true.ToString());
        }

        private void OnTraceAborted(TraceDataRecorderError err)
        {
            Log.Debug("TraceRecorder aborted: " + err.Message);
            // An abort is reported on the same "exception" sub-topic as command failures, carrying
            // the recorder's error message.
            this.SendAction.Invoke("exception", err.Message);
        }

        private void OnNewXmlData(string xmlData)
        {
            // Null or empty XML chunks are not forwarded.
            if (!string.IsNullOrEmpty(xmlData)) 
            {
                this.SendAction.Invoke("newdataxml", xmlData);
            }
        }

        private void OnNewBinData(TraceDataRecorderBinData binData)
        {
            // Serialized with Json.NET before sending under "newdata".
            this.SendAction.Invoke("newdata", JsonConvert.SerializeObject(binData));
        }

        /// <summary>
        /// Through Disconnect, disposing also reports "disconnected" via SendAction.
        /// </summary>
        public void Dispose()
        {
            trace?.Dispose();
            this.Disconnect();
        }
    }
}
