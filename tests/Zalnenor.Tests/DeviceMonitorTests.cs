using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
            int port;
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

        // A fake ADB server for one connection: answers its command with the given status, then sends the lists it is given.
        private sealed class FakeAdbServer : IDisposable
        {
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Task<TcpClient> accepted;

            internal FakeAdbServer(string status)
            {
                this.listener.Start();
                this.accepted = Task.Run(() =>
                {
                    TcpClient client = this.listener.AcceptTcpClient();
                    byte[] command = new byte[64];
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
                string list = string.Concat(Array.ConvertAll(devices, device => device + "\n"));
                this.accepted.Result.GetStream().Write(Encoding.ASCII.GetBytes($"{list.Length:X4}{list}"));
            }

            public void Dispose()
            {
                this.listener.Stop();
                if (this.accepted.IsCompletedSuccessfully)
                {
                    this.accepted.Result.Close();
                }
            }
        }
    }
}
