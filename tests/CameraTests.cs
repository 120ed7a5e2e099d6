using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using TALBEREL;
using TALBEREL.CameraDetection;
using Talberel = TALBEREL.TALBEREL;

namespace Tests
{
    /// <summary>
    /// Serves one picture over HTTP on 127.0.0.1, as a network camera does.
    /// </summary>
    public sealed class ImageServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private volatile byte[] body = new byte[0];
        public readonly string Url = "http://127.0.0.1:" + StandIn.FreePort() + "/";

        public ImageServer()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        byte[] picture = body;
                        context.Response.ContentType = "image/jpeg";
                        context.Response.ContentLength64 = picture.Length;
                        context.Response.OutputStream.Write(picture, 0, picture.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Serve(Bitmap picture, ImageFormat format)
        {
            using (var bytes = new MemoryStream())
            {
                picture.Save(bytes, format);
                body = bytes.ToArray();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class CameraTests : IDisposable
    {
        private readonly ImageServer server = new ImageServer();
        private readonly Talberel talberel = new Talberel();
        private Camera camera;
        private readonly AutoResetEvent newFrame = new AutoResetEvent(false);

        public CameraTests()
        {
            // Camera makes controls: all of it runs on the one UI thread.
            UiThread.Run(() => camera = new Camera(talberel));
            camera.OnNewFrame += () => newFrame.Set();
        }

        public void Dispose()
        {
            UiThread.Run(camera.Dispose);
            server.Dispose();
        }

        internal static Bitmap Picture(int width, int height, Color background, Rectangle square)
        {
            var picture = new Bitmap(width, height);
            using (var g = Graphics.FromImage(picture))
            {
                g.Clear(background);
                g.FillRectangle(Brushes.Red, square);
            }
            return picture;
        }

        /// <summary>Lets the next frame in; the camera holds it until ReadyForNextFrame.</summary>
        private void NextFrame()
        {
            newFrame.Reset();
            camera.ReadyForNextFrame();
            Assert.True(newFrame.WaitOne(5000), "no frame");
        }

        /// <summary>Serves the picture and holds the first frame fetched after it.</summary>
        private void Show(Bitmap picture, ImageFormat format)
        {
            server.Serve(picture, format);
            NextFrame();
            NextFrame();
        }

        private void StartOn(Bitmap picture, int width, int height)
        {
            server.Serve(picture, ImageFormat.Png);
            camera.StartCamera(new ValuePair(server.Url), width, height);
            Assert.True(newFrame.WaitOne(5000), "no frame");
        }

        private ObjectLocation Red(int size = 10, byte brightness = 50)
        {
            return camera.CameraBasicColorDetection.GetObjectLocationByColor(true, ColorDetection.ColorEnum.Red, size, brightness);
        }

        [Fact]
        public void JPEGStreamFetchesFramesOrShowsNoCamera()
        {
            UiThread.Run(() =>
            {
                server.Serve(Picture(200, 150, Color.White, new Rectangle(50, 50, 20, 20)), ImageFormat.Jpeg);
                var stream = new JPEGStream();
                var images = new BlockingCollection<Bitmap>();
                // Copied at once, as Camera does: the response behind the image is closed after.
                stream.OnImageReady += image => images.Add(new Bitmap(image));

                stream.Start(server.Url, 10);
                // The stream's thread does not keep the program alive once it ends.
                Assert.True(((Thread)typeof(JPEGStream).GetField("JPEGThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(stream)).IsBackground);
                Bitmap frame = null;
                for (int i = 0; i < 5; i++)
                    Assert.True(images.TryTake(out frame, 5000));
                Assert.Equal(new Size(200, 150), frame.Size);
                Assert.True(frame.GetPixel(60, 60).R > 200 && frame.GetPixel(60, 60).G < 60);

                stream.Start("http://127.0.0.1:" + StandIn.FreePort() + "/", 10);
                while (frame.Width == 200)
                    Assert.True(images.TryTake(out frame, 5000));
                Assert.Equal(new Size(160, 120), frame.Size);
                Assert.Equal(Color.FromArgb(255, 0, 0, 0), frame.GetPixel(150, 110));
                Assert.Contains(Enumerable.Range(0, 60).SelectMany(x => Enumerable.Range(0, 20).Select(y => frame.GetPixel(x, y))), c => c.R > 150 && c.G < 80);
                stream.Stop();
            });
        }

        [Fact]
        public void CameraDeliversSnapshotsAndStops()
        {
            UiThread.Run(() =>
            {
                bool started = false, stopped = false;
                camera.OnStart += () => started = true;
                camera.OnStop += () => stopped = true;
                server.Serve(Picture(200, 150, Color.White, new Rectangle(120, 90, 40, 30)), ImageFormat.Jpeg);
                camera.StartCamera(new ValuePair(server.Url), 100, 75);
                Assert.True(started);
                Assert.True(camera.IsActive);
                Assert.True(newFrame.WaitOne(5000));

                using (var bitmap = camera.GetCurrentBitmap)
                {
                    Assert.Equal(new Size(200, 150), bitmap.Size);
                    Assert.Equal(PixelFormat.Format24bppRgb, bitmap.PixelFormat);
                }
                // The detectors see the frame scaled to the capture size.
                var red = Red();
                Assert.True(red.isFound);
                Assert.InRange(red.Rect.Left, 58, 62);
                Assert.InRange(red.Rect.Width, 18, 22);

                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "/snap.jpg");
                camera.SaveImageAsJPEG(file, 95);
                using (var saved = new Bitmap(file))
                {
                    Assert.Equal(new Size(200, 150), saved.Size);
                    Assert.True(saved.GetPixel(140, 105).R > 200 && saved.GetPixel(140, 105).G < 60);
                }
                Directory.Delete(Path.GetDirectoryName(file), true);

                camera.StopCamera();
                Assert.True(stopped);
                Assert.False(camera.IsActive);
            });
        }

        [Fact]
        public void HoldsTheFrameUntilReadyForNextFrame()
        {
            UiThread.Run(() =>
            {
                StartOn(Picture(80, 60, Color.White, Rectangle.Empty), 80, 60);
                Assert.False(newFrame.WaitOne(700));
                camera.ReadyForNextFrame();
                Assert.True(newFrame.WaitOne(5000));
            });
        }

        [Fact]
        public void CorrectionsReachTheDetectors()
        {
            UiThread.Run(() =>
            {
                var square = new Rectangle(21, 100, 40, 40);
                StartOn(Picture(320, 240, Color.White, square), 320, 240);
                Assert.True(Red(10, 100).isFound);
                camera.Saturation = -1;
                NextFrame();
                Assert.False(Red(10, 100).isFound);
                camera.Saturation = 0;
                camera.Brightness = 255;
                NextFrame();
                Assert.False(Red(10, 100).isFound);
                camera.Brightness = 0;
                camera.Contrast = -127;
                NextFrame();
                Assert.False(Red(10, 100).isFound);
                camera.Contrast = 0;
                NextFrame();
                Assert.True(Red(10, 100).isFound);
            });
        }

        [Fact]
        public void TracksARedSquare()
        {
            UiThread.Run(() =>
            {
                StartOn(Picture(320, 240, Color.White, new Rectangle(21, 170, 40, 40)), 320, 240);
                var red = Red();
                Assert.True(red.isFound);
                Assert.Equal(new Rectangle(21, 170, 40, 40), red.Rect);
                Assert.Equal(ObjectLocation.HorizontalLocationEnum.Left, red.horizontalLocation);
                Assert.Equal(ObjectLocation.VerticalLocationEnum.Bottom, red.verticalLocation);
                Assert.False(camera.CameraBasicColorDetection.GetObjectLocationByColor(false, ColorDetection.ColorEnum.Blue, 10, 50).isFound);
                Assert.False(camera.CameraBasicColorDetection.GetObjectLocationByColor(false, ColorDetection.ColorEnum.Green, 10, 50).isFound);
            });
        }

        [Fact]
        public void TracksACustomColour()
        {
            UiThread.Run(() =>
            {
                StartOn(Picture(320, 240, Color.White, new Rectangle(150, 20, 30, 50)), 320, 240);
                var found = camera.CameraCustomColorDetection.GetObjectLocationByColor(true, 10, 0, 10, 0.5f, 1, 0.3f, 0.7f);
                Assert.True(found.isFound);
                Assert.Equal(new Rectangle(150, 20, 30, 50), found.Rect);
                Assert.Equal(ObjectLocation.HorizontalLocationEnum.Middle, found.horizontalLocation);
                Assert.Equal(ObjectLocation.VerticalLocationEnum.Top, found.verticalLocation);
                Assert.True(camera.CameraCustomColorDetection.GetObjectLocationByColor(false, 10, 230, 5, 0.5f, 1, 0.3f, 0.7f).isFound);
                Assert.False(camera.CameraCustomColorDetection.GetObjectLocationByColor(false, 10, 80, 160, 0.5f, 1, 0.3f, 0.7f).isFound);
                Assert.False(camera.CameraCustomColorDetection.GetObjectLocationByColor(false, 10, 0, 10, 0.5f, 1, 0.6f, 1).isFound);
            });
        }

        [Fact]
        public void LocatesOnTheThreeByThreeGrid()
        {
            UiThread.Run(() =>
            {
                // For 320 x 240 the grid lines are x 106 and 214, y 80 and 160; a centre on a line is Middle.
                StartOn(Picture(320, 240, Color.White, new Rectangle(87, 60, 38, 40)), 320, 240);
                var red = Red();
                Assert.Equal(ObjectLocation.HorizontalLocationEnum.Middle, red.horizontalLocation);
                Assert.Equal(ObjectLocation.VerticalLocationEnum.Middle, red.verticalLocation);
                Show(Picture(320, 240, Color.White, new Rectangle(87, 60, 36, 38)), ImageFormat.Png);
                red = Red();
                Assert.Equal(ObjectLocation.HorizontalLocationEnum.Left, red.horizontalLocation);
                Assert.Equal(ObjectLocation.VerticalLocationEnum.Top, red.verticalLocation);
                Show(Picture(320, 240, Color.White, new Rectangle(195, 150, 40, 24)), ImageFormat.Png);
                red = Red();
                Assert.Equal(ObjectLocation.HorizontalLocationEnum.Right, red.horizontalLocation);
                Assert.Equal(ObjectLocation.VerticalLocationEnum.Bottom, red.verticalLocation);
            });
        }

        [Fact]
        public void FiltersObjectsBySize()
        {
            UiThread.Run(() =>
            {
                StartOn(Picture(320, 240, Color.White, new Rectangle(21, 100, 40, 40)), 320, 240);
                Assert.True(Red(40).isFound);
                Assert.False(Red(41).isFound);
                // An object within ten pixels of the whole frame is not reported.
                Show(Picture(320, 240, Color.Red, Rectangle.Empty), ImageFormat.Png);
                Assert.False(Red().isFound);
                Assert.False(camera.CameraCustomColorDetection.GetObjectLocationByColor(false, 10, 0, 10, 0.5f, 1, 0.3f, 0.7f).isFound);
            });
        }

        [Fact]
        public void PreviewDrawsTheGrid()
        {
            UiThread.Run(() =>
            {
                using (var form = new Form())
                {
                    var preview = new Panel { Size = new Size(320, 240) };
                    form.Controls.Add(preview);
                    form.Show();
                    var drawn = new ManualResetEventSlim();
                    camera.OnNewFrame += () =>
                    {
                        camera.UpdatePreview();
                        drawn.Set();
                    };
                    server.Serve(Picture(320, 240, Color.White, Rectangle.Empty), ImageFormat.Png);
                    camera.StartCamera(new ValuePair(server.Url), preview, 320, 240);
                    Assert.True(drawn.Wait(5000));
                    using (var screen = new Bitmap(320, 240))
                    {
                        using (var g = Graphics.FromImage(screen))
                            g.CopyFromScreen(preview.PointToScreen(Point.Empty), Point.Empty, screen.Size);
                        // GridTransparency 40 blends the red lines into the white picture.
                        Color line = screen.GetPixel(camera.QuadLeftX, 30), beside = screen.GetPixel(camera.QuadLeftX + 5, 30);
                        Assert.True(line.R > 240 && line.G > 190 && line.G < 240, "grid line: " + line);
                        Assert.True(beside.G > 240, "beside the line: " + beside);
                        Assert.True(screen.GetPixel(30, camera.QuadBottomY).G < 240);
                    }
                    camera.StopCamera();
                }
            });
        }

        [Fact]
        public void RecordsAVideoWithItsIntro()
        {
            UiThread.Run(() =>
            {
                string refused = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".avi");
                camera.AVIStartRecording(refused, 10);
                camera.AVIIntroLength = 1;
                StartOn(Picture(160, 120, Color.Blue, Rectangle.Empty), 160, 120);
                NextFrame();
                Assert.False(camera.AVIIsRecording);
                Assert.False(File.Exists(refused));

                foreach (Camera.VideoCodec codec in Enum.GetValues(typeof(Camera.VideoCodec)))
                {
                    string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".avi");
                    camera.AVIStartRecording(file, codec, 10);
                    NextFrame();
                    NextFrame();
                    NextFrame();
                    Assert.True(camera.AVIIsRecording);
                    camera.AVIStopRecording();
                    NextFrame();
                    Assert.False(camera.AVIIsRecording);

                    using (var reader = new FFMPEG.VideoFileReader())
                    {
                        reader.Open(file);
                        Assert.Equal(160, reader.Width);
                        int frames = 0;
                        Bitmap frame, last = null;
                        while ((frame = reader.ReadVideoFrame()) != null)
                        {
                            if (frames++ == 0)
                                Assert.True(frame.GetPixel(150, 110).R > 200, codec + ": the intro comes first");
                            last = frame;
                        }
                        Assert.Equal(10 + 10 + 3, frames);
                        Assert.True(last.GetPixel(80, 60).B > 200 && last.GetPixel(80, 60).R < 60, codec + ": the camera's frames follow");
                    }
                    File.Delete(file);
                }
            });
        }

        [Fact]
        public void StartsTheOtherSources()
        {
            UiThread.Run(() =>
            {
                var devices = Camera.GetVideoCaptureDevices();
                Assert.Equal(string.Empty, devices[0].KeyAsString);
                var capture = devices.Single(d => d.Text == "Stand-in capture device");

                string jpeg = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
                using (var picture = Picture(200, 150, Color.White, new Rectangle(10, 10, 20, 20)))
                    picture.Save(jpeg, ImageFormat.Jpeg);
                int port = StandIn.FreePort();
                using (var board = new StandIn("Controller.exe", port + " jpeg=" + jpeg))
                {
                    var sources = new[] { capture, new ValuePair(Camera.CAMERA_NAME_AR_DRONE_V1), new ValuePair(Camera.CAMERA_NAME_EZBv4 + "127.0.0.1:10") };
                    var sizes = new[] { new Size(160, 120), new Size(320, 240), new Size(200, 150) };
                    for (int i = 0; i < sources.Length; i++)
                    {
                        newFrame.Reset();
                        camera.StartCamera(sources[i], 160, 120);
                        Assert.True(camera.IsActive);
                        Assert.True(newFrame.WaitOne(5000), sources[i].Text);
                        NextFrame();
                        using (var bitmap = camera.GetCurrentBitmap)
                            Assert.Equal(sizes[i], bitmap.Size);
                        Assert.True(Red().isFound, sources[i].Text);
                        camera.StopCamera();
                        Assert.False(camera.IsActive);
                    }
                    board.Expect("camera client connected");
                }
                File.Delete(jpeg);
            });
        }
    }
}
