/*
 * Tests the BrookstoneRover part of TALBEREL against Rover.exe, which is given a JPEG to stream as
 * video. The constructor saves a 200x150 picture with a 50x50 rectangle at (30, 40), starts the
 * process, points the rover at it, and queues each connection-status event. Connect checks the
 * handshake lines in order, then drains statuses until one is true. Tests then drive the motors
 * and infrared, read streamed frames, and cover a missing rover, a failed handshake, and a Camera
 * fed from the rover.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using TALBEREL;
using Talberel = TALBEREL.TALBEREL;

namespace Tests
{
    public class RoverTests : IDisposable
    {
        /// <summary>
        /// A unique temp name, so concurrent runs don't share the file; Dispose deletes it.
        /// </summary>
        private readonly string jpeg = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
        private readonly int port = StandIn.FreePort();
        private readonly StandIn rover;
        private readonly Talberel talberel = new Talberel();
        private readonly BlockingCollection<bool> statuses = new BlockingCollection<bool>();

        public RoverTests()
        {
            using (var picture = CameraTests.Picture(200, 150, Color.White, new Rectangle(30, 40, 50, 50)))
                picture.Save(jpeg, ImageFormat.Jpeg);
            rover = new StandIn("Rover.exe", port + " " + jpeg);
            talberel.BrookstoneRover.Address = "127.0.0.1";
            talberel.BrookstoneRover.Port = port;
            // The handler runs on whichever thread raises the event; the BlockingCollection lets
            // the test thread wait for it with a timeout.
            talberel.BrookstoneRover.OnConnectionStatusChanged += status => statuses.Add(status);
        }

        public void Dispose()
        {
            talberel.BrookstoneRover.Disconnect();
            rover.Dispose();
            File.Delete(jpeg);
        }

        private void Connect()
        {
            var bot = talberel.BrookstoneRover;
            bot.Connect();
            Assert.True(bot.IsConnected);
            rover.Expect("begin.xml requested");
            rover.Expect("connection settings sent");
            rover.Expect("video link for 127.0.0.1");
            bool status;
            // Skips any false statuses; each take waits at most 5 s, and the assert fails if none
            // arrives.
            do
                Assert.True(statuses.TryTake(out status, 5000));
            while (!status);
        }

        [Fact]
        public void ConnectsDrivesAndStreams()
        {
            var bot = talberel.BrookstoneRover;
            var frames = new BlockingCollection<Bitmap>();
            bot.OnImagecomplete += frame => frames.Add(frame);
            Connect();
            // Right motor at forward 0 is the first drive line the rover prints after connecting.
            rover.Expect("right forward 0");

            Assert.True(frames.TryTake(out Bitmap image, 5000));
            Assert.Equal(new Size(200, 150), image.Size);
            // Pixel (55, 65) lies inside the rectangle spanning x 30–80 and y 40–90. The loose
            // thresholds allow for JPEG loss while still requiring a red pixel.
            Assert.True(image.GetPixel(55, 65).R > 200 && image.GetPixel(55, 65).G < 60);

            bot.LeftForward(40);
            rover.Expect("left forward 40");
            bot.RightReverse(30);
            rover.Expect("right reverse 30");
            // The timer resends the speed fields on each tick.
            bot.LeftSpeed = 60;
            rover.Expect("left forward 60");
            bot.LeftReverse(20);
            rover.Expect("left reverse 20");
            bot.RightForward(10);
            rover.Expect("right forward 10");
            bot.LeftStop();
            bot.RightStop();
            // Both stops show up as forward at speed 0.
            rover.Expect("left forward 0");
            rover.Expect("right forward 0");
            bot.Infrared(true);
            rover.Expect("infrared on");
            bot.Infrared(false);
            rover.Expect("infrared off");

            bot.Disconnect();
            Assert.False(bot.IsConnected);
            // Disconnect raises one more status event, and it must be false.
            Assert.True(statuses.TryTake(out bool status, 5000));
            Assert.False(status);
        }

        [Fact]
        public void NoRoverLeavesItDisconnected()
        {
            var bot = talberel.BrookstoneRover;
            // Nothing listens on this port, so Connect has to fail.
            bot.Port = StandIn.FreePort();
            var log = new StringWriter();
            var console = Console.Out;
            // Console output is captured to check the failure message; finally restores the real
            // console even if Connect throws.
            Console.SetOut(log);
            try { bot.Connect(); }
            finally { Console.SetOut(console); }
            Assert.False(bot.IsConnected);
            Assert.Contains("connection attempt failed", log.ToString());
        }

        [Fact]
        public void AHandshakeClosedEarlyLeavesItDisconnected()
        {
            // Port 0 lets the system choose a port; this listener plays the rover for one
            // connection.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var bot = talberel.BrookstoneRover;
            bot.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Connect blocks while the test acts as the server, so it runs on another task.
            var connect = Task.Run(() => bot.Connect());
            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\n\r\n");
            using (var client = listener.AcceptTcpClient())
                client.GetStream().Write(reply, 0, reply.Length);
            listener.Stop();
            // Connect must give up within 5 s and leave the rover disconnected.
            Assert.True(connect.Wait(5000));
            Assert.False(bot.IsConnected);
        }

        [Fact]
        public void CameraShowsTheRoverVideo()
        {
            Connect();
            UiThread.Run(() =>
            {
                var camera = new Camera(talberel);
                var frame = new ManualResetEventSlim();
                camera.OnNewFrame += frame.Set;
                // The requested size, 200x150, matches the picture the rover streams.
                camera.StartCamera(new ValuePair(Camera.CAMERA_NAME_BROOKSTONE_ROVER_V1), 200, 150);
                Assert.True(frame.Wait(5000));
                // The red rectangle in the streamed picture must be found by colour detection.
                Assert.True(camera.CameraBasicColorDetection.GetObjectLocationByColor(false, TALBEREL.CameraDetection.ColorDetection.ColorEnum.Red, 10, 50).isFound);
                camera.Dispose();
            });
        }
    }
}
