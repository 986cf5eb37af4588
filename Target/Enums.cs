/*
 * Defines firmware and model state values for a target device, and the handler signature for a
 * Modbus batch-complete event.
 */
using System;

namespace Seal.Target {
    /// <summary>
    /// Unknown is listed first, so it is this enum's default value.
    /// </summary>
    public enum DeviceFirmwareState {
        Unknown,
        Error,
        Incompatible,
        OlderRevision,
        ForceUpdate,
        Compatible,
        NewerRevision
    }

    public enum DeviceModelState {
        Unknown,
        Error,
        IncompatibleMachine,
        IncompatibleModel,
        IncompatibleOption,
        SelectOption,
        Compatible
    }
    
    public delegate void TargetModbusConnectionBatchCompleteEventHandler(object sender, EventArgs e);
}
