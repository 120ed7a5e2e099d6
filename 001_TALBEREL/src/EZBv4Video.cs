using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace TALBEREL
{
    /// <summary>
    /// Reads the v4 camera stream of the controller over TCP, cuts it into JPEG images and passes
    /// at most fps of them a second through the OnImageReady event. Start() and Stop() as in JPEGStream.
    /// </summary>
    public class EZBv4Video
    {
        /// <summary>
        /// The port the controller serves its camera stream on
        /// </summary>
        public const int PORT = 24;

        public delegate void OnImageReadyHandler(Bitmap BM);
        public delegate void OnStopHandler();
        /// <summary>
        /// Raised on the stream's worker thread
        /// </summary>
        public event OnImageReadyHandler OnImageReady;
        /// <summary>
        /// Raised when the stream ends by itself, not after Stop()
        /// </summary>
        public event OnStopHandler OnStop;

        private TALBEREL talberel;
        private string address = string.Empty;
        private int fps = 24;
        private Thread videoThread;

        public bool IsRunning
        {
            get
            {
                return videoThread != null;
            }
        }

        public void Start(TALBEREL talberel, string address, int fps)
        {
            this.Stop();
            this.talberel = talberel;
            this.address = address;
            this.fps = fps;
            videoThread = new Thread(new ThreadStart(VideoLoop));
            videoThread.Name = "v4 camera video";
            videoThread.IsBackground = true;
            videoThread.Start();
        }

        public void Stop()
        {
            Thread thread = videoThread;
            videoThread = null;
            if (thread != null)
                thread.Abort();
        }

        private void VideoLoop()
        {
            try
            {
                ReadStream();
                talberel.Log(false, "v4 camera stream from {0} ended", address);
            }
            catch (ThreadAbortException)
            {
                return; // Stop() was called
            }
            catch (Exception ex)
            {
                talberel.Log(false, "v4 camera stream from {0} failed: {1}", address, ex.Message);
            }

            if (videoThread != Thread.CurrentThread)
                return;
            videoThread = null;
            if (OnStop != null) OnStop();
        }

        private void ReadStream()
        {
            TimeSpan interval = TimeSpan.FromMilliseconds(1000 / fps);
            DateTime nextImage = DateTime.MinValue;
            List<byte> buffer = new List<byte>();
            byte[] received = new byte[8192];

            using (TcpClient client = new TcpClient(address, PORT))
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(received, 0, received.Length)) > 0)
                {
                    buffer.AddRange(new ArraySegment<byte>(received, 0, count));

                    // An image runs from its start marker FFD8 to its end marker FFD9.
                    while (true)
                    {
                        int start = IndexOf(buffer, 0xD8, 0);
                        if (start == -1)
                        {
                            buffer.RemoveRange(0, Math.Max(0, buffer.Count - 1));
                            break;
                        }
                        int end = IndexOf(buffer, 0xD9, start + 2);
                        if (end == -1)
                            break;

                        byte[] jpeg = buffer.GetRange(start, end + 2 - start).ToArray();
                        buffer.RemoveRange(0, end + 2);

                        if (DateTime.Now < nextImage)
                            continue;
                        nextImage = DateTime.Now + interval;
                        if (OnImageReady != null) OnImageReady(new Bitmap(new MemoryStream(jpeg)));
                    }
                }
            }
        }

        /// <summary>
        /// The index of the marker 0xFF, marker at or after from, or -1
        /// </summary>
        private static int IndexOf(List<byte> buffer, byte marker, int from)
        {
            for (int i = from; i < buffer.Count - 1; i++)
                if (buffer[i] == 0xFF && buffer[i + 1] == marker)
                    return i;
            return -1;
        }
    }
}
