/*
 * Public contract for watching devices: three change events, a snapshot of current devices, and
 * Start.
 */
using System;
using System.Collections.Generic;

namespace Zalnenor
{
    public interface IDeviceMonitor : IDisposable
    {
        event EventHandler<AdbDevice> DeviceChanged;

        event EventHandler<AdbDevice> DeviceConnected;

        event EventHandler<AdbDevice> DeviceDisconnected;

        IReadOnlyCollection<AdbDevice> Devices { get; }

        void Start();
    }
}
