/*
 * Bridges a machine client and an MQTT client. Requests arriving on MQTT topics become machine
 * reads, writes, subscriptions, alarm lookups or trace commands, and the data, alarm, status and
 * trace results that come back are published to MQTT. Start builds the machine controller, alarm
 * service and MQTT client and waits for the broker connection; only then does it attach event
 * handlers and topic subscriptions and mark the service as running. Reload takes new options,
 * disposes the current clients and then calls Start. A static field holds the last constructed
 * service, so constructing another one disposes the previous one first.
 */
using valdano.Configurations.optionClasses;
using valdano.Configurations.optionClasses.Main;
using valdano.MessageOrganizer;
using valdano.Services.MachineAlarm;
using MachineDataServiceTypes;
using MachineDataServiceTypes.Messages;
using MachineDataServiceTypes.Messages.Request;
using MachineDataServiceTypes.Messages.Result;
using Serilog;
using SLog = Serilog.Log;
using valdano.clients;
using valdano.clients.machine;
using valdano.clients.mqtt;
using valdano.clients.mqtt.handlers;
using Newtonsoft.Json;
using Siemens.Sinumerik.Operate.Services;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace valdano
{
	/// <summary>
	/// The handlers attached in Start read the client fields when they run rather than capturing
	/// them. Each Start or Reload therefore redirects them to whatever clients are current at that
	/// moment.
	/// </summary>
	public class MachineDataService : IDisposable, IReloadable
	{
		private static ILogger Log => SLog.ForContext<MachineDataService>();

		private static MachineDataService _instance;
		private MachineClientController _machineClientController;
		private MqttClient _mqttClient;
		/// <summary>
		/// Built once from the MQTT options given to the constructor. Reload does not rebuild it,
		/// so it keeps those options after a reload.
		/// </summary>
		private readonly MqttMessageHandler _mqttMessageHandler;
		private MachineAlarmService _machineAlarmService;

		/// <summary>
		/// Set only at the very end of a Start that got through every step, and cleared by Dispose.
		/// Start checks it to return early instead of building a second set of clients and
		/// handlers.
		/// </summary>
		private bool _isRunning;

		private MainOptions _mainOptions;
		private TraceRecorder _traceRecorder;

		public MachineDataService(MainOptions mainOptions)
		{
            // The earlier instance's MQTT and machine clients are released before this instance
            // takes its place.
            _instance?.Dispose();
			_instance = this;

			// With the invariant culture, number-to-string conversions use a dot whatever the host
			// locale is, e.g. 1.5 rather than 1,5.
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			_mainOptions = mainOptions;
			_mqttMessageHandler = new MqttMessageHandler(_mainOptions.MqttOptions);
		}

		public async Task Reload(MainOptions mainOptions)
		{
			Log.Information("Reloading MachineDataService");
			_mainOptions = mainOptions;
			// Dispose clears the running flag, so the Start call at the end of Reload does not
			// stop with "already running".
			Dispose();
            
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			// Start finds these clients non-null, disposes them and creates its own. The event
			// subscription made below on this controller is therefore not the one that stays
			// active.
			_machineClientController = new MachineClientController(_mainOptions.MachineOptions);
			await _machineClientController.StartAsync();

			_mqttClient = new MqttClient(_mainOptions.MqttOptions);
			await _mqttClient.StartClient();

			_machineAlarmService = new MachineAlarmService();
			if (_mainOptions.EnableMachineAlarmService)
			{
				_machineClientController.NewMachineMessageNotification += _machineAlarmService.GotMachineAlarmMessage;
			}

			if (_mainOptions.MachineOptions.ClientType == ClientType.OperateNet)
			{
				_traceRecorder = new TraceRecorder(PublishTraceResult);
			}

            // Start applies the Enabled check. With the new options disabled, it releases the
            // clients built above and returns without running.
            await Start();
            Log.Information("MachineDataService reloaded.");
		}

		/// <summary>
		/// Returns a status text instead of throwing when the service is disabled or already
		/// running. Program logs this text.
		/// </summary>
		public async Task<string> Start()
		{
			// A disabled service that is still running is stopped through Dispose, which also
			// clears the running flag.
			if (!_mainOptions.Enabled)
			{
				if (IsRunning())
				{
					Dispose();
					return "MachineDataService is disabled. Stopping.";
				}

				// Clients that Reload built for these options are released as well.
				_mqttClient?.Dispose();
				_machineClientController?.Dispose();
				Log.Warning("MachineDataService is disabled. Not starting.");
				return "MachineDataService is disabled. Not starting.";
			}

			if (IsRunning())
			{
				Log.Information("MachineDataService is already running. Not starting.");
				return "MachineDataService is already running. Not starting.";
			}

			// Any controller or MQTT client left from Reload or an earlier start is disposed before
			// a new one replaces it.
			_machineClientController?.Dispose();
			_machineClientController = new MachineClientController(_mainOptions.MachineOptions);
			await _machineClientController.StartAsync();

			_machineAlarmService = new MachineAlarmService();
			if (_mainOptions.EnableMachineAlarmService)
			{
				_machineClientController.NewMachineMessageNotification += _machineAlarmService.GotMachineAlarmMessage;
			}

			_mqttClient?.Dispose();
			_mqttClient = new MqttClient(_mainOptions.MqttOptions);
			await _mqttClient.StartClient();

			// Polls once a second with no upper limit, so Start does not return until the broker
			// connection is up. The handlers and subscriptions below are attached only after that.
			while (!_mqttClient.IsConnected)
			{
				Log.Information("mqtt client is not started yet. Waiting for 1s before starting up additional services");
				await Task.Delay(1000);
			}

			// Attached after the first connection, so it reacts only to later changes. Each
			// reconnect (connected is true) asks the controller to update its status.
			_mqttClient.ConnectedChanged += (object _, bool connected) =>
			{
				if (connected)
				{
					_machineClientController?.UpdateStatus();
				}
			};

			// Alarm path: controller message, then MachineAlarmService.GotMachineAlarmMessage,
			// then NewAlarmToPublish, then this class's GotMachineAlarmMessage, which publishes to
			// MQTT.
			_machineAlarmService.NewAlarmToPublish += GotMachineAlarmMessage;
			_machineAlarmService.AlarmIdsUpdated += (object _, IdInformationPayload payload) =>
			{
				// The current cache keys and alarm lists are published with an empty identifier
				// under the /alarms/ids and /alarms/list result topics.
				_mqttClient.PublishWithResultStructure("", payload.ToJson(), $"/alarms/ids");
			};
			_machineAlarmService.AlarmListUpdated += (object _, SimpleAlarmResult result) =>
			{
				_mqttClient.PublishWithResultStructure("", result.ToJson(), $"/alarms/list");
			};
			// Handlers are attached before the topic subscriptions below, so every message from
			// those subscriptions already has a handler to receive it.
			_mqttClient.MessageReceived += MqttClientMessageHandler;
			_machineClientController.StatusChangedEventHandler += PublishStatus;
			_machineClientController.NewMachineDataNotification += GotMachineClientMessage;

			await _mqttClient.SubscribeToRequestTopic();
			
            if (_mainOptions.MqttOptions.EnableCtrl2MqttCompatibilityLayer)
			{
				await _mqttClient.SubscribeToCtrl2MqttTopic();
			}

			if (_mainOptions.MachineOptions.ClientType == ClientType.OperateNet)
			{
                Log.Debug("Subscribing to trace topic");
				// The recorder publishes through PublishTraceResult. Trace commands are acted on
				// only for the OperateNet client type.
				_traceRecorder = new TraceRecorder(PublishTraceResult);
				await _mqttClient.SubscribeToTraceTopic();
			}

			_isRunning = true;
			return "MachineDataService started";
		}

		public bool IsRunning()
		{
			return _isRunning;
		}

		/// <summary>
		/// Only the two clients are released. The alarm service, trace recorder and event handlers
		/// are left in place until the next Start replaces them.
		/// </summary>
		public void Dispose()
		{
			Log.Information("Disposing MachineDataService");
            
			_isRunning = false;
			_mqttClient?.Dispose();
			_machineClientController?.Dispose();
            Log.Information("Machine data service stopped");
        }

		/// <summary>
		/// async void event handler. A message is dropped, with only a log entry, when the machine
		/// client is not connected or when the topic and payload do not map to a request.
		/// </summary>
		private async void MqttClientMessageHandler(object source, MessageReceivedArgs e)
		{
			Log.Debug($"Message arrived from broker on Topic {e.Topic} with Payload {e.Payload}");
			if (!_machineClientController.Connected)
			{
				Log.Information($"Machine client is unhealthy. Topic {e.Topic} is not forwarded");
				return;
			}

			var request = _mqttMessageHandler.ProcessMqttInput(e.Topic, e.Payload);

			if (request == null)
			{
				Log.Verbose($"created request for Payload {e.Payload} is null");

				return;
			}

			// Every exception, including a failed cast of the request to its expected subtype, is
			// logged here. None escapes the async void handler.
			try
			{
				switch (request.RequestType)
				{
					case RequestType.Write:
						_machineClientController.Write((WriteRequest)request);
						break;
					case RequestType.Read:
						// Read results are published straight away with RequestType.Read. Cyclic
						// subscription results arrive later through GotMachineClientMessage.
						var readResult = _machineClientController.ReadItems((DataRequest)request);
						if (readResult != null)
						{
							PublishDataResult(readResult, RequestType.Read);
						}

						break;
					case RequestType.SubscribeCyclic:
						_machineClientController.Subscribe((DataRequest)request);
						break;
					case RequestType.Unsubscribe:
						_machineClientController.Unsubscribe((DataRequest)request);
						break;
					case RequestType.GetAlarm:
						// The answer does not come back here: the alarm service raises
						// NewAlarmToPublish carrying the request's identifier, which
						// GotMachineAlarmMessage then publishes.
						_machineAlarmService.PublishCachedAlarmMessage((AlarmRequest)request);
						break;
					case RequestType.InitTrace:
						// Trace commands need the recorder that Start creates only for OperateNet.
						// For other client types, InitTrace logs a warning and the remaining trace
						// commands are ignored silently.
						if (_mainOptions.MachineOptions.ClientType == ClientType.OperateNet)
						{
							_traceRecorder.Init();
						}
						else
						{
							Log.Warning("InitTrace is only supported for OperateNetClient");
						}
						break;
					case RequestType.SetupTrace:
						if (_mainOptions.MachineOptions.ClientType == ClientType.OperateNet)
						{
							_traceRecorder.Setup(((TraceSetupRequest)request).xml);
						}
						break;
					case RequestType.StartTrace:
						if (_mainOptions.MachineOptions.ClientType == ClientType.OperateNet)
						{
							_traceRecorder.Start();
						}
						break;
					case RequestType.StopTrace:
						if (_mainOptions.MachineOptions.ClientType == ClientType.OperateNet)
						{
							_traceRecorder.Stop();
						}
						break;
					case RequestType.DisconnectTrace:
						if (_mainOptions.MachineOptions.ClientType == ClientType.OperateNet)
						{
							_traceRecorder.Disconnect();
						}
						break;
					default:
						Log.Warning($"did not identify type {request.RequestType} of request with identifier {request.Identifier}. Request is dropped");
						break;
				}
			}
			catch (Exception ex)
			{
				Log.Error($"Issue while Forwarding Message to Read. Reason is {ex}");
			}
		}

		/// <summary>
		/// Receives data pushed for cyclic subscriptions and publishes it under the SubscribeCyclic
		/// type.
		/// </summary>
		private void GotMachineClientMessage(object source, DataResult dataResult)
		{
			Log.Debug(
				"Message arrived from Machine {A}: {B}",
				dataResult.Identifier,
				string.Join(',', dataResult.Values.Select(x => $"{x.Name}={x.Value}")));
			PublishDataResult(dataResult, RequestType.SubscribeCyclic);
		}

		/// <summary>
		/// Publishes in up to two formats. Example with the compatibility layer on: Ctrl2MqttTopic
		/// "ctrl" and a read value "speed"=1.5 give topic "ctrl/readresult/speed" with payload
		/// "1.5". A result with an identifier is then sent once as a whole; a result without one is
		/// sent once per value, keyed by the value's name.
		/// </summary>
		private void PublishDataResult(DataResult dataResult, RequestType requestType)
		{
			if (dataResult != null)
			{
				if (_mainOptions.MqttOptions.EnableCtrl2MqttCompatibilityLayer)
				{
					foreach (MachineValue machineValue in dataResult.Values)
					{
						string ctrl2msgType = requestType == RequestType.Read ? "readresult" : "subscriptionnotification";
						string topic = $"{_mainOptions.MqttOptions.Ctrl2MqttTopic}/{ctrl2msgType}/{machineValue.Name}";
						// Any comma in the value's text becomes a dot. A null Value gives a null
						// payload.
						string payloadForDeprecatedTopic = machineValue.Value?.ToString().Replace(',', '.');
						Log.Debug("publishing {A} on topic {B}", payloadForDeprecatedTopic, topic);
						_mqttClient.Publish(topic, payloadForDeprecatedTopic);
					}
				}

				if (!string.IsNullOrEmpty(dataResult.Identifier))
				{
					_mqttClient.PublishWithIdentifierStructure(dataResult.Identifier, dataResult.ToJson());
				}
				else
				{
					foreach (MachineValue machineValue in dataResult.Values)
					{
						_mqttClient.PublishWithMachineIdStructure(machineValue.Name, dataResult.ToJson(machineValue.Name));
					}
				}
			}
			else
			{
				Log.Warning("Publish data result with null value called");
			}
		}

		private void PublishTraceResult(string subTopic, string payload)
		{
			// Example: general topic "mds", trace topic "trace" and sub-topic "state" give
			// "mds/trace/state".
			string topic = $"{_mainOptions.MqttOptions.GeneralMachineDataServiceTopic}/{_mainOptions.MqttOptions.TraceTopic}/{subTopic}";
			_mqttClient.Publish(topic, payload, 1);
		}

		/// <summary>
		/// Identifier "-" marks a live alarm forwarded by the alarm service. Any other identifier
		/// belongs to the reply to a GetAlarm request.
		/// </summary>
		private void GotMachineAlarmMessage(object source, AlarmResult result)
		{
			if (result.Identifier == "-")
			{
				// The count is only checked and logged. Publishing continues with the first
				// message.
				if (result.Messages.Count != 1)
				{
					Log.Warning("Issue with the machine alarm event. The machine can only publish one message at a time");
				}

				MachineAlarmMessage message = result.Messages[0];

				// publish with general prefix for backward compatibility
				_mqttClient.PublishWithResultStructure("", message.ToJson(), $"/alarms");
				// The same alarm is also published under its own unique identifier.
				_mqttClient.PublishWithResultStructure(message.UniqueIdentifier, message.ToJson(), $"/alarms");
			}
			else
			{
				_mqttClient.PublishWithIdentifierStructure(result.Identifier, result.ToJson());
			}
		}

		private void PublishStatus(object source, MachineDataServiceStatus status)
		{
			// Status messages go to the "/status" sub-topic under the general service topic.
			_mqttClient?.Publish($"{_mainOptions.MqttOptions.GeneralMachineDataServiceTopic}/status", status.ToJson(), 1, true);
		}
	}
}
