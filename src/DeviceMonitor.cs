/*
 * Tracks the devices reported by an adb server's track-devices stream on a background task, and
 * raises connected, changed and disconnected events. Start launches the loop and blocks until the
 * command is acknowledged or the loop fails. Each read is split into serial and state lines,
 * turned into a device list and handed to the static Listener. Listener diffs that list against
 * its own and calls back into this object through IAdbDeviceChangeListener. The callbacks compare
 * against the devices and readOnlyDevices snapshots, so ParseDevices must assign devices before
 * calling Listener, and readOnlyDevices only after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalnenor
{
    public class DeviceMonitor : IDeviceMonitor, IAdbDeviceChangeListener, IDisposable
    {
        /// <summary>
        /// Set once the track-devices command is acknowledged, or when the loop throws, which
        /// releases the thread waiting in Start.
        /// </summary>
        private readonly ManualResetEvent manualResetEvent;
        private readonly CancellationTokenSource cancellationTokenSource;
        private Task deviceMonitorTask;

        /// <summary>
        /// The latest parsed list; each read replaces it. The removal callback checks it to see
        /// whether a serial is still present.
        /// </summary>
        private List<AdbDevice> devices = new List<AdbDevice>();

        /// <summary>
        /// A copy of the previous parse, reassigned only after Listener has reported. During
        /// callbacks it still holds the list before this read; it is null until the first parse.
        /// </summary>
        private IReadOnlyCollection<AdbDevice> readOnlyDevices;

        internal DeviceMonitor(AdbSocket socket)
        {
            this.manualResetEvent = new ManualResetEvent(false);
            this.cancellationTokenSource = new CancellationTokenSource();

            this.Socket = socket;

            // Registration happens here, so callbacks for every later UpdateDevices call reach
            // this object, whoever triggered it.
            Listener.AddDeviceChangeListener(this);
        }

        public event EventHandler<AdbDevice> DeviceChanged;

        public event EventHandler<AdbDevice> DeviceConnected;

        public event EventHandler<AdbDevice> DeviceDisconnected;

        public IReadOnlyCollection<AdbDevice> Devices
        {
            get
            {
                return this.readOnlyDevices;
            }
        }

        protected virtual void OnDeviceDisconnected(AdbDevice device)
        {
            Tracer.Trace($"DeviceMonitor.OnDeviceDisconnected enter: {this.DeviceDisconnected?.GetInvocationList().Length ?? 0} invocations");

            this.DeviceDisconnected?.Invoke(this, device);

            Tracer.Trace($"DeviceMonitor.OnDeviceDisconnected return");
        }

        protected virtual void OnDeviceConnected(AdbDevice device)
        {
            Tracer.Trace($"DeviceMonitor.OnDeviceConnected enter: {this.DeviceConnected?.GetInvocationList().Length ?? 0} invocations");

            this.DeviceConnected?.Invoke(this, device);

            Tracer.Trace($"DeviceMonitor.OnDeviceConnected return");
        }

        protected virtual void OnDeviceChanged(AdbDevice device)
        {
            Tracer.Trace($"DeviceMonitor.OnDeviceChanged enter: {this.DeviceChanged?.GetInvocationList().Length ?? 0} invocations");

            this.DeviceChanged?.Invoke(this, device);

            Tracer.Trace($"DeviceMonitor.OnDeviceChanged return");
        }

        internal AdbSocket Socket { get; private set; }

        internal bool IsRunning { get; private set; }

        public void Start()
        {
            // A call while the loop is running does nothing; after the loop ends, finally resets
            // IsRunning and Start launches a new task.
            if (this.IsRunning) return;

            this.deviceMonitorTask = Task.Run(() => this.StartDeviceMonitor(cancellationTokenSource.Token));

            // Blocks the caller until the task sets the event, which happens after ReadStatus
            // returns or in the catch block, so Start also returns when opening fails.
            manualResetEvent.WaitOne();
        }

        public void Dispose()
        {
            Listener.RemoveDeviceChangeListener(this);
            this.cancellationTokenSource.Cancel();

            // the loop waits in Read(): closing the socket ends it
            this.Socket.Close();
        }

        /// <summary>
        /// Example: serial "abc" goes from offline to device. Listener matches on serial and state,
        /// so the offline entry counts as removed and the device entry as added, and additions are
        /// reported first. readOnlyDevices still contains "abc", so DeviceChanged is raised. The
        /// removal callback then finds "abc" in devices and raises nothing.
        /// </summary>
        void IAdbDeviceChangeListener.DeviceConnected(AdbDevice device)
        {
            // Listener tells a device whose state changed as added, with its new state, while readOnlyDevices still holds the previous list
            if ((this.readOnlyDevices != null) && this.readOnlyDevices.Any(i => i.SerialNumber == device.SerialNumber))
            {
                this.OnDeviceChanged(device);
            }
            else
            {
                this.OnDeviceConnected(device);
            }
        }

        void IAdbDeviceChangeListener.DeviceDisconnected(AdbDevice device)
        {
            // and as removed, with its old state, while devices already holds the new list
            if (!this.devices.Any(i => i.SerialNumber == device.SerialNumber))
            {
                this.OnDeviceDisconnected(device);
            }
        }

        private async Task StartDeviceMonitor(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Setup runs once per task, because IsRunning stays true until finally clears
                    // it.
                    if (!this.IsRunning)
                    {
                        if (!this.Socket.IsOpen)
                        {
                            this.Socket.Open();
                        }

                        // track-devices pushes data only when the device set changes, so a read
                        // may wait indefinitely.
                        this.Socket.ChangeTimeout(Timeout.Infinite);
                        this.Socket.SendCommand("host:track-devices");
                        this.Socket.ReadStatus();

                        this.IsRunning = true;
                        manualResetEvent.Set();
                    }

                    // read from the socket
                    if (this.IsRunning)
                    {
                        this.ParseDevices(this.Socket.Read());
                    }
                }
            }
            catch (Exception)
            {
                // Without this, Start would wait forever if Open, SendCommand or ReadStatus threw.
                manualResetEvent.Set();

                // Reporting an empty list makes Listener report every known device as removed. The
                // callback then finds no serial in devices and raises DeviceDisconnected for each
                // one.
                if (this.IsRunning)
                {
                    // read/write errors means we lost connection to the device
                    this.devices.Clear();
                    Listener.UpdateDevices(this.devices);
                }

            }
            finally
            {
                this.Socket.Close();
                this.IsRunning = false;
            }
        }

        private void CheckSocket()
        {
            this.Socket.Read();
        }

        private void ParseDevices(string result)
        {
            // Example: "emulator-5554\tdevice\nR58M\toffline\n" splits into three entries; the
            // last is empty and fails the two-field check.
            String[] data = result.Split(new char[] { '\n' });
            int count = data.Length;
            if (count == 0) return;

            // get the number of devices. data[] contains a line with device ids per line, followed by an empty line.
            this.devices = new List<AdbDevice>(count);

            // now analyze the content of the list, and add the device to the list
            for (int i = 0; i < count; i++)
            {
                // Any line that does not split into exactly two tab-separated fields is skipped.
                String[] param = data[i].Split(new char[] { '\t' });

                if (param.Length != 2)
                {
                    continue;
                }

                // get the serial number and status
                String serialNumber = param[0];
                String state = param[1];

                // add the device to the list
                AdbDevice device = AdbDevice.CreateFromState(serialNumber, state);

                this.devices.Add(device);
            }

            // This must run before readOnlyDevices is reassigned, because the connect callback
            // needs the previous snapshot.
            Listener.UpdateDevices(this.devices);

            // A separate copy, which is what Devices returns.
            this.readOnlyDevices = this.devices.ToList();
        }
    }
}
