using System;
using System.Threading;
using System.Net;
using System.Drawing;
using TALBEREL;

namespace TALBEREL
{
    /// <summary>
    /// This JPEGStream class allows you to pass a URL which will act as a JPEG Stream. 
    /// The images will be passed through the OnImageReady event as a Bitmap object. This class is written similar to the SerialPort class where you can use
    /// Start() and Stop().
    /// </summary>
    public class JPEGStream
    {
        public delegate void OnImageReadyHandler(Bitmap BM);
        public delegate void OnStartHandler();
        public delegate void OnStopHandler();
        /// <summary>
        /// Raised on the stream's worker thread; subscribers must marshal to the UI thread
        /// themselves.
        /// </summary>
        public event OnImageReadyHandler OnImageReady;
        public event OnStartHandler OnStart;
        public event OnStopHandler OnStop;

        private string URL = string.Empty;
        private Thread JPEGThread;
        /// <summary>
        /// Used as a divisor in JPEGLoop, so it must be positive. A value of 0 throws
        /// DivideByZeroException on the worker thread.
        /// </summary>
        private int fps = 10;

        public JPEGStream()
        {
            Init();
        }
        public JPEGStream(string url)
        {
            URL = url;
            Init();
        }
        private void Init()
        {
            
        }

        public void SetURL(string url)
        {
            URL = url;
        }
        public string GetURL
        {
            get
            {
                return URL;
            }
        }
        /// <summary>
        /// This lets you know if the stream thread is running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                // True from Start until Stop, even if the loop has already exited.
                return JPEGThread != null;
            }
        }
        
        private void JPEGLoop()
        {
            // For example, fps 10 gives a 100 ms sleep. The sleep comes after each fetch, so the
            // real rate is below fps.
            int totalmilliseconds = 1000 / fps; //determines how fast to update the stream
            while (true)
            {
                try
                {
                    // Each frame is a separate HTTP request that returns one still image.
                    var request = (HttpWebRequest)WebRequest.Create(URL);
                    using (var response = request.GetResponse())
                        if (OnImageReady != null) OnImageReady(new Bitmap(response.GetResponseStream()));
                }
                catch (ThreadAbortException)
                {
                    if (OnStop != null) OnStop();
                    break; // This means we called .Abort() to stop the thread
                }
                catch (Exception)
                {
                    {
                        int width = 160; // width of the Bitmap we're writing on.
                        int height = 120; // height of the Bitmap we're writing on.
                        Bitmap image = new Bitmap(width, height);
                        using (Graphics g = Graphics.FromImage(image))
                        {
                            g.Clear(Color.Black);
                            g.DrawString("No Camera", SystemFonts.MessageBoxFont, Brushes.Red, 2, 2);
                        }
                        if(OnImageReady != null) OnImageReady(image);
                    }
                }
                Thread.Sleep(totalmilliseconds);
            }
        }
        public void Start(int fps)
        {
            // Stops any running thread first, so at most one loop fetches at a time.
            this.Stop();
            this.fps = fps;
            JPEGThread = new Thread(new ThreadStart(JPEGLoop));
            JPEGThread.Name = "JPEG Stream ";
            JPEGThread.IsBackground = true;
            JPEGThread.Start();
            // Raised once the thread has started, not after the first image arrives.
            if (OnStart != null) OnStart();
        }
        public void Start(string url, int fps)
        {
            this.Stop();
            URL = url;
            this.fps = fps;
            JPEGThread = new Thread(new ThreadStart(JPEGLoop));
            JPEGThread.Name = "JPEG Stream ";
            JPEGThread.IsBackground = true;
            JPEGThread.Start();
            if (OnStart != null) OnStart();
        }
        public void Stop()
        {
            if (JPEGThread != null)
            {
                // Abort raises ThreadAbortException inside JPEGLoop, which raises OnStop and ends
                // the loop.
                JPEGThread.Abort();
                JPEGThread = null;
            }
        }
    }
}
