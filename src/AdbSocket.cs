/*
 * Speaks the ADB server's request format over TCP. A command goes out prefixed with its length as
 * four hex digits, and replies come back either as a four-byte status or as a hex length followed
 * by that many bytes. Open must come first, since every other member except Close and IsOpen uses
 * the client or stream it creates. After that come SendCommand, then ReadStatus, then Read as
 * often as needed.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zalnenor
{
    internal class AdbSocket
    {
        private readonly string host;
        private readonly int port;
        private TcpClient client;
        private NetworkStream stream;

        internal AdbSocket(string host = "127.0.0.1", int port = 5037)
        {
            this.host = host;
            this.port = port;
        }

        internal bool IsOpen
        {
            get
            {
                // Connected reflects the last socket operation, so a server that went away can
                // still read as open until a read fails.
                return (this.client != null) && this.client.Connected;
            }
        }

        internal void Open()
        {
            this.client = new TcpClient();
            this.client.Connect(this.host, this.port);
            this.stream = this.client.GetStream();
        }

        internal void Close()
        {
            this.client?.Close();
        }

        internal void ChangeTimeout(int timeout)
        {
            // the socket takes 0, not Timeout.Infinite, for no timeout
            this.client.ReceiveTimeout = (timeout == Timeout.Infinite) ? 0 : timeout;
        }

        internal void SendCommand(string command)
        {
            // For host:track-devices, which is 18 characters, this sends 0012host:track-devices.
            byte[] data = Encoding.ASCII.GetBytes($"{command.Length:X4}{command}");
            this.stream.Write(data, 0, data.Length);
        }

        internal void ReadStatus()
        {
            string status = this.ReadString(4);
            if (status == "OKAY") return;

            if (status == "FAIL")
            {
                throw new IOException($"ADB server failed: {this.Read()}");
            }

            throw new IOException($"Unexpected ADB server status: '{status}'");
        }

        internal string Read()
        {
            // For example, a prefix of "0000" gives an empty string.
            int length = Convert.ToInt32(this.ReadString(4), 16);
            return this.ReadString(length);
        }

        private string ReadString(int length)
        {
            byte[] data = new byte[length];

            // throws EndOfStreamException when the server closes the connection
            this.stream.ReadExactly(data, 0, length);
            return Encoding.UTF8.GetString(data);
        }
    }
}
