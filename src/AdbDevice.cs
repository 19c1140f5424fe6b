/*
 * Holds one device as the ADB server lists it: a serial number and a DeviceState parsed from the
 * server's state word. The constructor is private and is reached through CreateFromState, which
 * runs the word through GetDeviceState; ToString joins the serial with the state's description.
 */
namespace Zalnenor
{
    public class AdbDevice
    {
        private AdbDevice(string serialNumber, DeviceState state)
        {
            this.SerialNumber = serialNumber;
            this.State = state;
        }

        public string SerialNumber { get; private set; }

        internal DeviceState State { get; private set; }

        internal static AdbDevice CreateFromState(string serialNumber, string state)
        {
            return new AdbDevice(serialNumber, GetDeviceState(state));
        }

        /// <summary>
        /// GetDeviceState never yields None, so a device built from a state word never counts as
        /// disconnected by this check.
        /// </summary>
        internal static bool IsDisconnected(DeviceState state)
        {
            return state == DeviceState.None;
        }

        public override string ToString()
        {
            return $"{this.SerialNumber} {this.State.GetDescription()}";
        }

        private static DeviceState GetDeviceState(string state)
        {
            switch (state)
            {
                case "device":
                    return DeviceState.Online;
                case "offline":
                    return DeviceState.Offline;
                case "bootloader":
                    return DeviceState.BootLoader;
                case "host":
                    return DeviceState.Host;
                case "recovery":
                    return DeviceState.Recovery;
                case "sideload":
                    return DeviceState.Sideload;
                case "unauthorized":
                    return DeviceState.Unauthorized;
                case "connecting":
                    return DeviceState.Connecting;
                // Any other word, such as "sleeping", falls back to Unknown; state must not be
                // null, since StartsWith is called on it.
                default:
                    // adb appends a hint to "no permissions"
                    return state.StartsWith("no permissions") ? DeviceState.NoPermissions : DeviceState.Unknown;
            }
        }
    }
}
