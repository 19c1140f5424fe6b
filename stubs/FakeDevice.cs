// Stand-in for an Android device, so that the program can be tried without a phone; not part of the program.
// It answers only the first step of a device's protocol: the ADB server's CNXN message, with a CNXN of its own
// that says "device::"; then it holds the connection until the server closes it.
// Start: dotnet run stubs/FakeDevice.cs -- PORT, then: adb connect 127.0.0.1:PORT
using System.Net;
using System.Net.Sockets;
using System.Text;

int port = int.Parse(args[0]);
TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Stand-in device on 127.0.0.1:{port}");

while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    _ = Task.Run(() => Serve(client));
}

static void Serve(TcpClient client)
{
    using (client)
    {
        NetworkStream stream = client.GetStream();

        // the server's CNXN: six little-endian words (command, arg0, arg1, data length, data checksum, magic), then the data
        BinaryReader reader = new BinaryReader(stream);
        reader.ReadBytes(12);
        int length = reader.ReadInt32();
        reader.ReadBytes(8 + length);

        const uint connect = 0x4e584e43;
        byte[] data = Encoding.ASCII.GetBytes("device::");
        BinaryWriter writer = new BinaryWriter(stream);
        foreach (uint word in new uint[] { connect, 0x01000000, 4096, (uint)data.Length, (uint)data.Sum(b => b), connect ^ 0xffffffff })
        {
            writer.Write(word);
        }

        writer.Write(data);
        writer.Flush();
        stream.CopyTo(Stream.Null);
    }
}
