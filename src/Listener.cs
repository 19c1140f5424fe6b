/*
 * Keeps one process-wide list of known devices and a set of registered listeners, both guarded by
 * a single lock. UpdateDevices diffs a newly detected list against the known list by serial number
 * and state. It reports each added device first, then each removed one, and updates the known list
 * as it goes. Exceptions thrown by a listener are caught per callback, so one failing listener
 * does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnenor
{
    internal static class Listener
    {
        private static readonly List<IAdbDeviceChangeListener> deviceChangeListeners;
        private static readonly SynchronizedCollection<AdbDevice> devices;
        private static readonly object syncRoot = new object();

        static Listener()
        {
            deviceChangeListeners = new List<IAdbDeviceChangeListener>();
            devices = new SynchronizedCollection<AdbDevice>();
        }

        public static void AddDeviceChangeListener(IAdbDeviceChangeListener deviceChangeListener)
        {
            lock (syncRoot)
            {
                // Duplicate registrations are ignored, so each listener receives each event once.
                if (!deviceChangeListeners.Contains(deviceChangeListener))
                {
                    deviceChangeListeners.Add(deviceChangeListener);
                }
            }
        }

        public static void RemoveDeviceChangeListener(IAdbDeviceChangeListener deviceChangeListener)
        {
            lock (syncRoot)
            {
                deviceChangeListeners.Remove(deviceChangeListener);
            }
        }

        internal static void DeviceConnected(AdbDevice device)
        {
            lock (syncRoot)
            {
                Tracer.Trace($"Listener.DeviceConnected: '{device}'");

                UpdateDeviceState(device);

                foreach (var listener in deviceChangeListeners)
                {
                    try
                    {
                        listener.DeviceConnected(device);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        internal static void DeviceDisconnected(AdbDevice device)
        {
            lock (syncRoot)
            {
                Tracer.Trace($"Listener.DeviceDisconnected: '{device}'");

                devices.Remove(device);

                foreach (var listener in deviceChangeListeners)
                {
                    try
                    {
                        listener.DeviceDisconnected(device);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        internal static void UpdateDevices(IList<AdbDevice> detectedDevices)
        {
            lock (syncRoot)
            {
                // Because matching uses both serial and state, a state change shows up as both an
                // addition and a removal.
                var deviceListComparisonResult = DeviceListComparisonResult.Compare(devices, detectedDevices);

                try
                {
                    // Added and Removed are null, not empty, when there is nothing to report.
                    if (deviceListComparisonResult.Added != null)
                    {
                        // Additions are reported before removals; DeviceMonitor relies on this
                        // order to tell a state change from a new connection.
                        foreach (var addedDevice in deviceListComparisonResult.Added)
                        {
                            DeviceConnected(addedDevice);
                        }
                    }

                    if (deviceListComparisonResult.Removed != null)
                    {
                        foreach (var removedDevice in deviceListComparisonResult.Removed)
                        {
                            DeviceDisconnected(removedDevice);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private static void UpdateDeviceState(AdbDevice device)
        {
            // A device in a disconnected state is dropped from the known list, yet listeners still
            // receive DeviceConnected for it.
            if (AdbDevice.IsDisconnected(device.State))
            {
                devices.Remove(device);
            }
            else
            {
                // This guard keeps the known list free of duplicates.
                if (!devices.Contains(device))
                {
                    devices.Add(device);
                }
            }
        }

        /// <summary>
        /// Holds the devices found only in the new list (Added) and only in the old list (Removed).
        /// </summary>
        internal class DeviceListComparisonResult
        {
            internal IList<AdbDevice> Added;
            internal IList<AdbDevice> Removed;

            private DeviceListComparisonResult(IList<AdbDevice> added, IList<AdbDevice> removed)
            {
                this.Added = added;
                this.Removed = removed;
            }

            internal static DeviceListComparisonResult Compare<T1, T2>(IList<T1> x, IList<T2> y)
                where T1 : AdbDevice
                where T2 : AdbDevice
            {
                IList<AdbDevice> added = null;
                IList<AdbDevice> removed = null;

                // Example: old [A/offline] and new [A/device, B/device] give Removed = [A/offline]
                // and Added = [A/device, B/device].
                foreach (var device in x)
                {
                    if (FindDevice(y, device) == null)
                    {
                        if (removed == null)
                        {
                            removed = new List<AdbDevice>();
                        }
                        removed.Add(device);
                    }
                }

                foreach (var device in y)
                {
                    if (FindDevice(x, device) == null)
                    {
                        if (added == null)
                        {
                            added = new List<AdbDevice>();
                        }
                        added.Add(device);
                    }
                }

                return new DeviceListComparisonResult(added, removed);
            }

            private static AdbDevice FindDevice<T1>(IEnumerable<T1> devices, AdbDevice device) where T1 : AdbDevice
            {
                // Returns the first entry matching both serial and state, or null.
                return devices.FirstOrDefault(i => (i.SerialNumber == device.SerialNumber) && (i.State == device.State));
            }
        }
    }
}
