// Plain stand-in for the controller board, not the board itself: a console program that listens on
// 127.0.0.1 at the port it is given, reads the controller protocol (shared/DESIGN.md), prints one
// line per command, keeps the state it is sent and answers reads from that state and from the
// values on its command line. Given a JPEG file, it also serves the v4 camera stream: that file's
// bytes, again and again.
//
// Usage: Controller.exe <port> [firmware=1.5] [adc=<ADC0>,<ADC1>,...] [distance=<cm>] [jpeg=<file>]
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Controller
{
    class Program
    {
        // The port EZBv4Video reads the camera stream from.
        const int CameraPort = 24;
        static readonly int[] BaudRates = { 4800, 9600, 19200, 38400, 57600, 115200 };
        static readonly string[] BV4113Directions = { "left", "reverse", "right", "forward", "stop" };

        static readonly object state = new object();
        static byte firmware = 15;
        static byte distance = 0;
        static readonly byte[] adc = new byte[8];
        static readonly byte[] digital = new byte[20];
        static readonly byte[] encoders = new byte[256];

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string jpeg = null;
            for (int i = 1; i < args.Length; i++)
            {
                string[] kv = args[i].Split(new[] { '=' }, 2);
                if (kv[0] == "firmware")
                    firmware = (byte)Math.Round(double.Parse(kv[1], CultureInfo.InvariantCulture) * 10);
                else if (kv[0] == "distance")
                    distance = byte.Parse(kv[1]);
                else if (kv[0] == "adc")
                {
                    string[] values = kv[1].Split(',');
                    for (int j = 0; j < values.Length && j < adc.Length; j++)
                        adc[j] = byte.Parse(values[j]);
                }
                else if (kv[0] == "jpeg")
                    jpeg = kv[1];
            }

            if (jpeg != null)
            {
                byte[] frame = File.ReadAllBytes(jpeg);
                Listen(CameraPort, client => ServeCamera(client, frame));
            }
            Thread commands = Listen(port, Serve);
            Console.WriteLine("Controller listening on 127.0.0.1:{0}", port);
            commands.Join();
        }

        static Thread Listen(int port, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        static void ServeCamera(TcpClient client, byte[] frame)
        {
            Say("camera client connected");
            try
            {
                using (client)
                    while (true)
                    {
                        client.GetStream().Write(frame, 0, frame.Length);
                        Thread.Sleep(40);
                    }
            }
            catch (IOException) { }
            Say("camera client gone");
        }

        static void Serve(TcpClient client)
        {
            Say("client connected");
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    int command;
                    while ((command = stream.ReadByte()) != -1)
                    {
                        byte[] reply = Handle(command, stream);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (IOException) { }
            Say("client gone");
        }

        static byte Next(Stream stream)
        {
            int b = stream.ReadByte();
            if (b == -1)
                throw new IOException("connection closed");
            return (byte)b;
        }

        static byte[] Bytes(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
                data[i] = Next(stream);
            return data;
        }

        static byte[] Handle(int c, Stream s)
        {
            byte a;
            lock (state)
            {
                if (c == 'U')
                {
                    Say("firmware {0}", firmware / 10.0);
                    return new[] { firmware };
                }
                if (c == 1)
                    Say("release all servos");
                else if (c == 6)
                    Say("LED {0}", Next(s) == 0 ? "off" : "on");
                else if (c >= 7 && c <= 9)
                    Say("I2C {0}", c == 7 ? "write" : c == 8 ? "read" : "transmit");
                else if (c == 10)
                    Say("I2C type 3 write {0}", BitConverter.ToString(Bytes(s, Next(s))));
                else if (c == 11 || c == 12)
                {
                    a = Next(s);
                    byte count = a;
                    if (c == 11)
                    {
                        count = Next(s);
                        encoders[a] = count;
                        Say("encoder {0} set {1}", a, count);
                    }
                    else
                        Say("encoders read {0}", a);
                    byte[] reply = new byte[count];
                    Array.Copy(encoders, reply, count);
                    return reply;
                }
                else if (c >= 15 && c <= 34)
                    Say("PWM D{0} {1}", c - 15, Next(s));
                else if (c == 35)
                {
                    a = Next(s);
                    Say("BV4113 {0}", a < BV4113Directions.Length ? BV4113Directions[a] : a.ToString());
                }
                else if (c >= 40 && c <= 59)
                    Say("servo D{0} speed {1}", c - 40, Next(s));
                else if (c >= 100 && c <= 139)
                {
                    digital[(c - 100) % 20] = (byte)(c < 120 ? 1 : 0);
                    Say("digital D{0} {1}", (c - 100) % 20, c < 120 ? "high" : "low");
                }
                else if (c >= 140 && c <= 159)
                {
                    Say("digital D{0} read {1}", c - 140, digital[c - 140]);
                    return new[] { digital[c - 140] };
                }
                else if (c >= 160 && c <= 179)
                    Say("servo D{0} position {1}", c - 160, Next(s));
                else if (c >= 180 && c <= 187)
                {
                    Say("ADC{0} read {1}", c - 180, adc[c - 180]);
                    return new[] { adc[c - 180] };
                }
                else if (c >= 190 && c <= 209)
                {
                    a = Next(s);
                    byte[] data = Bytes(s, Next(s));
                    Say("serial D{0} {1} baud {2}", c - 190, a < BaudRates.Length ? BaudRates[a] : a, BitConverter.ToString(data));
                }
                else if (c >= 210 && c <= 229)
                {
                    Say("HC-SR04 D{0} echo D{1} read {2}", c - 210, Next(s), distance);
                    return new[] { distance };
                }
                else
                    Say("unknown command {0}", c);
            }
            return new byte[0];
        }

        static void Say(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }
}
