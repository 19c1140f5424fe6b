/*
 * Drives DeviceMonitor against FakeAdbServer, a loopback listener that records the first command
 * it receives, answers with a fixed status and then writes length-prefixed device lists on
 * request. Event handlers push text into a BlockingCollection that Expect drains in order, so each
 * test checks which events arrive and in what sequence. The cases cover a failing or absent
 * server, the connects, changes and disconnects between successive lists, the server going away,
 * and a listener on the static Listener that throws.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Zalnenor.Tests
{
    // Listener is static: every test that starts a DeviceMonitor stays in this class, so that none runs in parallel.
    public class DeviceMonitorTests
    {
        [Fact]
        public void StartReturnsNotRunningWhenTheServerFailsOrIsAbsent()
        {
            // Kept so the second half can aim at the same port once the fake server has stopped
            // listening.
            int port;
            // FAIL0006denied is a FAIL status followed by a six-character message.
            using (FakeAdbServer server = new FakeAdbServer("FAIL0006denied"))
            using (DeviceMonitor monitor = new DeviceMonitor(new AdbSocket("127.0.0.1", server.Port)))
            {
                port = server.Port;
                monitor.Start();

                Assert.False(monitor.IsRunning);
                Assert.Equal("0012host:track-devices", server.Command);
            }

            // nothing listens on the port any more
            using (DeviceMonitor monitor = new DeviceMonitor(new AdbSocket("127.0.0.1", port)))
            {
                monitor.Start();

                Assert.False(monitor.IsRunning);
            }
        }

        [Fact]
        public void TellsConnectsChangesAndDisconnectsUntilTheServerGoesAway()
        {
            BlockingCollection<string> heard = new BlockingCollection<string>();
            using (FakeAdbServer server = new FakeAdbServer("OKAY"))
            using (DeviceMonitor monitor = StartMonitor(server, heard))
            {
                // Lines are serial, tab, state; both devices are new, so each is reported as
                // connected, in list order.
                server.Send("A\toffline", "B\tdevice");
                Expect(heard, "Connected: A Offline", "Connected: B Online");

                // Only A's state moved, so only A is reported; an unchanged B raises nothing.
                server.Send("A\tdevice", "B\tdevice");
                Expect(heard, "Changed: A Online");

                // B is missing from the list, so it is reported as disconnected with its last
                // known state.
                server.Send("A\tdevice");
                Expect(heard, "Disconnected: B Online");

                server.Send("A\tdevice", "B\tdevice");
                Expect(heard, "Connected: B Online");

                // Closing the connection ends tracking, and every known device is reported as
                // disconnected.
                server.Dispose();
                Expect(heard, "Disconnected: A Online", "Disconnected: B Online");

                Assert.True(SpinWait.SpinUntil(() => !monitor.IsRunning, 5000));
                Assert.Empty(heard);
                // Devices still lists both after the monitor has stopped.
                Assert.Equal(new[] { "A Online", "B Online" }, monitor.Devices.Select(device => device.ToString()));
            }
        }

        [Fact]
        public void AThrowingListenerKeepsNoOtherFromHearingAndDisposeStopsTheMonitor()
        {
            BlockingCollection<string> heard = new BlockingCollection<string>();
            ThrowingListener throwing = new ThrowingListener();
            // Registered on the static Listener rather than on this monitor, so it is removed
            // again below to keep it from later tests.
            Listener.AddDeviceChangeListener(throwing);
            using (FakeAdbServer server = new FakeAdbServer("OKAY"))
            using (DeviceMonitor monitor = StartMonitor(server, heard))
            {
                server.Send("C\tdevice");
                Expect(heard, "Connected: C Online");

                // off the Listener, the monitor stops and hears nothing of the disconnect that the others are told
                monitor.Dispose();
                Assert.True(SpinWait.SpinUntil(() => !monitor.IsRunning, 5000));
                Listener.RemoveDeviceChangeListener(throwing);

                Assert.Empty(heard);
                // The listener heard both calls even though each one threw.
                Assert.Equal(new[] { "+C Online", "-C Online" }, throwing.Heard);
            }
        }

        private static DeviceMonitor StartMonitor(FakeAdbServer server, BlockingCollection<string> heard)
        {
            DeviceMonitor monitor = new DeviceMonitor(new AdbSocket("127.0.0.1", server.Port));
            monitor.DeviceConnected += (sender, device) => heard.Add($"Connected: {device}");
            monitor.DeviceChanged += (sender, device) => heard.Add($"Changed: {device}");
            monitor.DeviceDisconnected += (sender, device) => heard.Add($"Disconnected: {device}");

            // Start returns once the server has answered, while the monitor reads on
            Assert.True(Task.Run(monitor.Start).Wait(5000), "Start did not return");
            Assert.True(monitor.IsRunning);
            return monitor;
        }

        /// <summary>
        /// Each line gets up to five seconds to arrive, so a missing event fails with its text
        /// instead of hanging.
        /// </summary>
        private static void Expect(BlockingCollection<string> heard, params string[] lines)
        {
            foreach (string line in lines)
            {
                Assert.True(heard.TryTake(out string next, 5000), $"not heard: {line}");
                Assert.Equal(line, next);
            }
        }

        /// <summary>
        /// Records each call, prefixed + or -, then throws InvalidOperationException.
        /// </summary>
        private sealed class ThrowingListener : IAdbDeviceChangeListener
        {
            internal ConcurrentQueue<string> Heard { get; } = new ConcurrentQueue<string>();

            public void DeviceConnected(AdbDevice device)
            {
                this.Heard.Enqueue($"+{device}");
                throw new InvalidOperationException();
            }

            public void DeviceDisconnected(AdbDevice device)
            {
                this.Heard.Enqueue($"-{device}");
                throw new InvalidOperationException();
            }
        }

        // A fake ADB server for one connection: answers its command with the given status, then sends the lists it is given.
        private sealed class FakeAdbServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which is read back through Port once
            /// started.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Completes with the client once the command has been read and the status written;
            /// Send waits on it through Result.
            /// </summary>
            private readonly Task<TcpClient> accepted;

            internal FakeAdbServer(string status)
            {
                this.listener.Start();
                this.accepted = Task.Run(() =>
                {
                    TcpClient client = this.listener.AcceptTcpClient();
                    byte[] command = new byte[64];
                    // Takes whatever the first Read returns, up to 64 bytes, as the command.
                    this.Command = Encoding.ASCII.GetString(command, 0, client.GetStream().Read(command));
                    client.GetStream().Write(Encoding.ASCII.GetBytes(status));
                    return client;
                });
            }

            internal int Port
            {
                get
                {
                    return ((IPEndPoint)this.listener.LocalEndpoint).Port;
                }
            }

            internal string Command { get; private set; }

            internal void Send(params string[] devices)
            {
                // For Send("A\tdevice") the list is nine characters, so 0009 precedes it.
                string list = string.Concat(Array.ConvertAll(devices, device => device + "\n"));
                this.accepted.Result.GetStream().Write(Encoding.ASCII.GetBytes($"{list.Length:X4}{list}"));
            }

            public void Dispose()
            {
                this.listener.Stop();
                // A client is closed only if one was accepted; closing it is what the monitor sees
                // as the server going away.
                if (this.accepted.IsCompletedSuccessfully)
                {
                    this.accepted.Result.Close();
                }
            }
        }
    }
}
