// Plain stand-ins for camera hardware, not the devices themselves: a capture device (Capture,
// VideoCaptureDevice, VideoCaptureDeviceCollection, in namespace TALBEREL where Camera.cs looks for
// them) and the AR Drone's video (ARDrone.DroneControl). While started, each makes generated frames,
// a red square moving on white with the frame number, about ten a second.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace TALBEREL
{
    /// <summary>
    /// Makes the generated frames on a timer and hands each to a callback, which owns it.
    /// </summary>
    internal class FrameGenerator
    {
        private System.Threading.Timer timer;
        private int frameNumber;

        public bool IsRunning { get { return timer != null; } }

        public void Start(Size size, Action<Bitmap> onFrame)
        {
            Stop();
            frameNumber = 0;
            timer = new System.Threading.Timer(state => onFrame(Next(size)), null, 0, 100);
        }

        public void Stop()
        {
            if (timer != null)
                timer.Dispose();
            timer = null;
        }

        private Bitmap Next(Size size)
        {
            var frame = new Bitmap(size.Width, size.Height);
            int side = Math.Max(1, size.Height / 4);
            int x = frameNumber * 8 % Math.Max(1, size.Width - side);
            using (var g = Graphics.FromImage(frame))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Red, x, size.Height / 2 - side / 2, side, side);
                g.DrawString(frameNumber.ToString(), SystemFonts.DefaultFont, Brushes.Black, 2, 2);
            }
            frameNumber++;
            return frame;
        }
    }

    public class VideoCaptureDevice
    {
        public readonly string MonikerString;
        public readonly string Name;

        public VideoCaptureDevice(string monikerString)
        {
            MonikerString = monikerString;
            Name = "Stand-in capture device";
        }
    }

    public class VideoCaptureDeviceCollection
    {
        public readonly VideoCaptureDevice[] Devices = { new VideoCaptureDevice("stand-in-capture-0") };
    }

    public class Capture : IDisposable
    {
        public delegate void OnCaptureCompleteHandler(Bitmap bitmap);

        private readonly FrameGenerator generator = new FrameGenerator();
        private OnCaptureCompleteHandler onCaptureComplete;
        private Size size = new Size(320, 240);

        public Capture(VideoCaptureDevice device)
        {
        }

        public void SetCaptureWidth(Size size) { this.size = size; }
        public void SetOnCaptureCompleteDelegate(OnCaptureCompleteHandler handler) { onCaptureComplete = handler; }
        public void SetPreviewControl(Control control) { }
        public void StartCapture() { generator.Start(size, frame => onCaptureComplete(frame)); }
        public void StopCapture() { generator.Stop(); }
        public void Dispose() { generator.Stop(); }
    }
}

namespace ARDrone
{
    public class DroneControl
    {
        public delegate void OnImageCompleteHandler(Bitmap bitmap);
        public event OnImageCompleteHandler OnImagecomplete;

        private readonly TALBEREL.FrameGenerator generator = new TALBEREL.FrameGenerator();

        public bool IsVideoEnabled { get { return generator.IsRunning; } }

        public void StartVideo()
        {
            generator.Start(new Size(320, 240), frame =>
            {
                var handler = OnImagecomplete;
                if (handler != null) handler(frame); else frame.Dispose();
            });
        }

        public void StopVideo() { generator.Stop(); }
    }
}
