/*
 * The contract Listener uses to report added and removed devices to subscribers.
 */
namespace Zalnenor
{
    internal interface IAdbDeviceChangeListener
    {
        void DeviceConnected(AdbDevice device);

        void DeviceDisconnected(AdbDevice device);
    }
}
