/*
 * Common contract for machine connections: read, write, subscribe and republish node values, with
 * value changes and alarms pushed through events. StartAsync begins background work. ReturnValues
 * reports the outcome of subscribe, unsubscribe and write.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MachineDataServiceTypes.Messages.Result;

namespace valdano.clients.machine;

public interface IMachineClient : IDisposable
{
    event EventHandler<MachineResult> SubscriptionEventHandler;

    event EventHandler<MachineAlarmMessage> MachineAlarmHandler;

    ReturnValues Write(MachineResult toWrite);

    List<MachineResult> ReadItems(List<string> nodeIds);

    ReturnValues Subscribe(string nodeId);

    ReturnValues Unsubscribe(string nodeId);

    void Republish(string nodeId);

    bool IsConnected { get; }

    Task StartAsync();
}

public enum ReturnValues
{
    Success,
    AddSubscribeError,
    RemoveSubscribeError,
    ReadError,
    WriteError
}
