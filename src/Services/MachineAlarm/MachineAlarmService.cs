/*
 * Keeps a cache of open machine alarms keyed by "alarms/" plus each alarm's unique identifier. A
 * trigger adds or replaces the entry and a cancel removes it. After each incoming alarm it raises
 * NewAlarmToPublish with identifier "-" and then raises events carrying the full key list and
 * message list. PublishCachedAlarmMessage answers requests by looking the requested keys up in the
 * cache. The first incoming message is delayed by five seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using MachineDataServiceTypes;
using MachineDataServiceTypes.Messages;
using MachineDataServiceTypes.Messages.Request;
using MachineDataServiceTypes.Messages.Result;
using Serilog;
using SLog = Serilog.Log;

namespace valdano.Services.MachineAlarm
{
	public class MachineAlarmService
	{
		private static ILogger Log => SLog.ForContext<MachineAlarmService>();

        /// <summary>
        /// Keys carry the "alarms/" prefix, e.g. unique identifier "A12" is stored as "alarms/A12".
        /// Request Ids must use the same form to match.
        /// </summary>
        private readonly ConcurrentDictionary<string, MachineAlarmMessage> _messageCache = new ConcurrentDictionary<string, MachineAlarmMessage>();
        // ctrl2mqtt writes cached values. Due to delayed connections issues at system start, ctrl2mqtt will receive a message of an existing event, that is not open anymore
        // therefore a delay has been implemented to ignore first ncu event
        private bool _firstNcuMessage = true;

        public event EventHandler<AlarmResult> NewAlarmToPublish;
        public event EventHandler<SimpleAlarmResult> AlarmListUpdated;
        public event EventHandler<IdInformationPayload> AlarmIdsUpdated;

		public ConcurrentDictionary<string, MachineAlarmMessage> MessageCache
		{
			get { return _messageCache; }
		}

        /// <summary>
        /// Called from the controller's event and performs no awaits, so the whole body, including
        /// the sleep, runs on the thread that raised the event.
        /// </summary>
        public async void GotMachineAlarmMessage(object source, MachineAlarmMessage message)
		{
            if (_firstNcuMessage)
            {
                // The first call holds the raising thread for 5 s. Clearing the flag afterwards
                // lets later messages through without delay.
                Thread.Sleep(5000);
                _firstNcuMessage = false;
            }
			
            string uniqueIdentifier = "alarms/" + message.UniqueIdentifier;
            switch (message.Status)
            {
                case MachineAlarmMessage.AlarmStatus.Trigger:
                    // The update function ignores the old entry, so the latest message for a key
                    // always replaces it.
                    _messageCache.AddOrUpdate(uniqueIdentifier, message, (string key, MachineAlarmMessage oldValue) => message);
                    Log.Debug("added / updated messenger with identifier {uniqueIdentifier} in cache", uniqueIdentifier);
                    break;
                case MachineAlarmMessage.AlarmStatus.Cancel:
                    // Removing a key that is absent has no effect. The removal is logged either
                    // way.
                    _messageCache.TryRemove(uniqueIdentifier, out MachineAlarmMessage _);
                    Log.Debug("removed messenger with identifier {uniqueIdentifier} from cache", uniqueIdentifier);
                    break;
                default:
                    Log.Warning("cant cache message as status is unknown");
                    break;
            }
            // Runs outside the switch, so alarms with an unknown status are still published, just
            // not cached.
            this.NewAlarmToPublish?.Invoke(this, new AlarmResult(message, "-"));
            UpdateAlarmListAndIdEvents();
        }
        
		/// <summary>
		/// Each requested Id must be a full cache key. Missing keys are logged and skipped, so the
		/// result can hold fewer messages than requested, or none at all. It is raised under the
		/// request's identifier.
		/// </summary>
		public void PublishCachedAlarmMessage(AlarmRequest request)
		{
			List<MachineAlarmMessage> messageList = new List<MachineAlarmMessage>();
			foreach (string messageToGet in request.Ids)
			{
				if (_messageCache.TryGetValue(messageToGet, out MachineAlarmMessage cachedMessage))
				{
					messageList.Add(cachedMessage);
				}
				else
				{
					Log.Warning("the message with identifier {messageToGet} does not exist in cache", messageToGet);
				}
			}
			var result = new AlarmResult { Messages = messageList, Identifier = request.Identifier };
			NewAlarmToPublish?.Invoke(this, result);
		}

        private void UpdateAlarmListAndIdEvents()
        {
            IdInformationPayload idInformationPayload = new IdInformationPayload();
            SimpleAlarmResult simpleAlarmResult = new SimpleAlarmResult();
            // Enumerating a ConcurrentDictionary stays valid while other threads change it, though
            // the lists need not reflect a single moment.
            foreach (KeyValuePair<string, MachineAlarmMessage> messageInCache in MessageCache)
            {
                idInformationPayload.Ids.Add(messageInCache.Key);
                simpleAlarmResult.Messages.Add(messageInCache.Value);
            }
            this.AlarmIdsUpdated?.Invoke(this, idInformationPayload);
            this.AlarmListUpdated?.Invoke(this, simpleAlarmResult);
        }
	}
}
