/*
 * Watches the ADB server on the default local port and prints each device connect, change and
 * disconnect until Enter is pressed; leaving the using block disposes the monitor.
 */
using System;

namespace Zalnenor
{
    internal static class Program
    {
        private static void Main()
        {
            using (DeviceMonitor monitor = new DeviceMonitor(new AdbSocket()))
            {
                monitor.DeviceConnected += (sender, device) => Console.WriteLine($"Connected: {device}");
                monitor.DeviceChanged += (sender, device) => Console.WriteLine($"Changed: {device}");
                monitor.DeviceDisconnected += (sender, device) => Console.WriteLine($"Disconnected: {device}");
                monitor.Start();

                // Start does not throw when the server is unreachable; it leaves the monitor not
                // running.
                if (!monitor.IsRunning)
                {
                    Console.WriteLine("Cannot reach the ADB server on 127.0.0.1:5037. Start it with 'adb start-server' and try again.");
                    return;
                }

                Console.WriteLine("Monitoring devices. Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
