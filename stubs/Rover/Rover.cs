// Plain stand-in for the Brookstone Rover, not the rover itself: a console program on 127.0.0.1 at
// the port it is given. It answers the begin.xml request with statusCode=100; on the command link
// it reads each packet, gives the 29-byte reply to the third one and prints the drive packets as
// they change and the infrared ones; on the video link it sends the JPEG file it is given, frame
// after frame, each followed by the MO_V separator.
//
// Usage: Rover.exe <port> <jpeg file>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Rover
{
    class Program
    {
        // Bytes 25 to 28 of the reply to the third packet; the video link sends them back.
        static readonly byte[] VideoAddress = { 127, 0, 0, 1 };
        static readonly byte[] Separator = Encoding.ASCII.GetBytes("MO_V");
        static byte[] frame;

        static void Main(string[] args)
        {
            frame = File.ReadAllBytes(args[1]);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Rover listening on 127.0.0.1:{0}", args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte[] start = Read(stream, 4);
                    string kind = Encoding.ASCII.GetString(start);
                    if (kind == "GET ")
                        Begin(stream);
                    else if (kind == "MO_O")
                        Commands(stream);
                    else if (kind == "MO_V")
                        Video(stream);
                }
            }
            catch (IOException) { }
        }

        static byte[] Read(Stream stream, int count)
        {
            var data = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(data, read, count - read);
                if (n <= 0)
                    throw new IOException("connection closed");
                read += n;
            }
            return data;
        }

        /// <summary>The rest of a packet after its four-byte prefix: 19 more header bytes, then as many as byte 15 says.</summary>
        static byte[] Packet(Stream stream)
        {
            byte[] header = Read(stream, 19);
            byte[] packet = new byte[23 + header[11]];
            Array.Copy(header, 0, packet, 4, 19);
            Array.Copy(Read(stream, header[11]), 0, packet, 23, header[11]);
            return packet;
        }

        static void Begin(Stream stream)
        {
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n") && !request.ToString().EndsWith("\n\n"))
                request.Append((char)Read(stream, 1)[0]);
            Console.WriteLine("begin.xml requested");
            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\n\r\n<begin><statusCode=100/></begin>");
            stream.Write(reply, 0, reply.Length);
        }

        static void Commands(Stream stream)
        {
            string left = null, right = null;
            for (int count = 1; ; count++)
            {
                if (count > 1)
                    Read(stream, 4);
                byte[] packet = Packet(stream);
                if (count == 3)
                {
                    var reply = new byte[29];
                    Array.Copy(Encoding.ASCII.GetBytes("MO_O"), reply, 4);
                    reply[4] = 5;
                    Array.Copy(VideoAddress, 0, reply, 25, 4);
                    stream.Write(reply, 0, reply.Length);
                    Console.WriteLine("connection settings sent");
                }
                if (packet[4] == 0xFA)
                {
                    string drive = string.Format("{0} {1} {2}", packet[23] < 4 ? "right" : "left", packet[23] == 2 || packet[23] == 5 ? "reverse" : "forward", packet[24]);
                    if (drive.StartsWith("left") ? drive != left : drive != right)
                        Console.WriteLine(drive);
                    if (drive.StartsWith("left")) left = drive; else right = drive;
                }
                else if (packet[4] == 14)
                    Console.WriteLine("infrared {0}", packet[23] == 94 ? "on" : "off");
            }
        }

        static void Video(Stream stream)
        {
            byte[] packet = Packet(stream);
            Console.WriteLine("video link for {0}.{1}.{2}.{3}", packet[23], packet[24], packet[25], packet[26]);
            while (true)
            {
                stream.Write(frame, 0, frame.Length);
                stream.Write(Separator, 0, Separator.Length);
                Thread.Sleep(100);
            }
        }
    }
}
