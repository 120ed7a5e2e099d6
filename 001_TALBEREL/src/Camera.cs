/*
 * Turns frames from several kinds of video source into one shared current image, an optional video
 * file and a preview for the detection classes. StartCamera picks a source from the device key,
 * and each source's callback passes a Bitmap into SetCaptureImage. SetCaptureImage converts the
 * frame to 24bpp, feeds the recorder, keeps a full-size unmanaged copy, then scales,
 * colour-corrects and clones a capture-size copy. The lockFrame flag admits one frame at a time:
 * once a frame is taken it stays set until ReadyForNextFrame clears it, and frames that arrive
 * meanwhile are dropped. Recording follows AVIFileName, which the start and stop calls set or
 * clear and the next accepted frame acts on.
 */
using AForge;
using AForge.Imaging;
using AForge.Imaging.Filters;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using FFMPEG;
using System.Collections.Generic;
using System.Threading;
using System.IO;

namespace TALBEREL
{
    /// <summary>
    /// Dispose drops all OnNewFrame subscribers, then stops sources and frees buffers with the same
    /// teardown StartCamera runs before switching.
    /// </summary>
    public class Camera : IDisposable
    {
        private TALBEREL talberel;
        private Capture rSwitcher;
        /// <summary>
        /// Starts as an unattached Control so UpdatePreview always has a target; StartCamera
        /// replaces it only when the device key is non-empty.
        /// </summary>
        private Control procPreview = new Control();
        /// <summary>
        /// Looked up once in the constructor for SaveImageAsJPEG; null when no registered codec
        /// matches the JPEG format GUID.
        /// </summary>
        private System.Drawing.Imaging.ImageCodecInfo imageCodecInfo;
        private int captureWidth;
        private int captureHeight;
        /// <summary>
        /// Created by AVIStartRecording, opened by SetCaptureImage on the first frame after a file
        /// name is set, and closed and released by stopCameraWorker.
        /// </summary>
        private FFMPEG.VideoFileWriter AVIWriter;
        private FFMPEG.VideoCodec selectedVideoCodec = FFMPEG.VideoCodec.WMV2;
        /// <summary>
        /// Used both to open the writer and to count intro frames; AVIStartRecording overwrites it.
        /// </summary>
        private int selectedFrameRate = 10;

        private JPEGStream jpegStream;
        private EZBv4Video ezbv4Video;

        public string AVIIntroText = "www.intro-sample.example";
        public System.Drawing.Color AVIIntroBGColor = System.Drawing.Color.White;
        public System.Drawing.Color AVIIntroFGColor = System.Drawing.Color.Blue;
        public bool AVIShowIntro = true;
        public int AVIIntroLength = 5;
        /// <summary>
        /// Recording switch: non-empty means the next frame opens or keeps writing this path; empty
        /// means the next frame closes an open writer.
        /// </summary>
        private string AVIFileName = string.Empty;

        /// <summary>
        /// While true, frames still reach detection and preview but are not written; opening a new
        /// file resets it to false.
        /// </summary>
        public bool AVIPauseRecording = false;

        /// <summary>
        /// Gate between source threads and frame consumers: SetCaptureImage sets it when it takes a
        /// frame, and only ReadyForNextFrame or a new StartCamera clears it, so while it stays set
        /// every later frame is dropped.
        /// </summary>
        private volatile bool lockFrame = false;

        /// <summary>
        /// Reusable capture-size target that each frame is scaled into; allocated by StartCamera
        /// and freed by stopCameraWorker.
        /// </summary>
        private volatile Bitmap resizedFrame;
        /// <summary>
        /// Capture-size, colour-corrected frame exposed as NextFrame; replaced on every accepted
        /// frame, and the old one disposed.
        /// </summary>
        internal volatile UnmanagedImage currentFrameRGB24;
        /// <summary>
        /// Separate copy made after colour correction; UpdatePreview draws its grid and recording
        /// marks onto this copy, leaving NextFrame unmarked.
        /// </summary>
        internal volatile UnmanagedImage currentFrameRGB24_Clone;
        internal UnmanagedImage NextFrame { get { return currentFrameRGB24; } }
        internal UnmanagedImage NextFrameColorDetection { get { return currentFrameRGB24_Clone; } set { currentFrameRGB24_Clone = value; } }
        /// <summary>
        /// Full source-resolution frame before scaling and colour correction; snapshots and
        /// GetCurrentImage read this one.
        /// </summary>
        private volatile UnmanagedImage currentFrame;

        public CameraDetection.ColorDetection CameraBasicColorDetection;
        public CameraDetection.FaceDetection CameraFaceDetection;
        public CameraDetection.MotionDetection CameraMotionDetection;
        public CameraDetection.CustomColorDetection CameraCustomColorDetection;
        public CameraDetection.GlyphDetection CameraGlyphDetection;
        public CameraDetection.QRCodeDetection CameraQRCodeDetection;
        public CameraDetection.CustomDetection CameraCustomDetection;

        /// <summary>
        /// Vertices of the small recording triangle that UpdatePreview draws near the top-left
        /// corner.
        /// </summary>
        private List<AForge.IntPoint> trianglePoints = new List<AForge.IntPoint>();

        /// <summary>
        /// Alpha of the preview grid lines, 0-255; UpdatePreview skips the grid at 0 or 1.
        /// </summary>
        public byte GridTransparency = 40;

        public delegate void OnStartHandler();
        public event OnStartHandler OnStart;

        public delegate void OnStopHandler();
        public event OnStopHandler OnStop;

        // Delegate 
        public delegate void OnNewFrameHandler();
        /// <summary>
        /// Raised on a new thread for each accepted frame while lockFrame is still set; the next
        /// frame is accepted only after ReadyForNextFrame is called.
        /// </summary>
        public event OnNewFrameHandler OnNewFrame = null; // Event 

        /// <summary>
        /// Fixed device keys that GetVideoCaptureDevices lists and StartCamera matches
        /// case-insensitively to choose a source other than a local capture device.
        /// </summary>
        public static readonly string CAMERA_NAME_EZBv4 = "EZ-B v4 Camera";
        public static readonly string CAMERA_NAME_BROOKSTONE_ROVER_V1 = "Brookstone Rover Camera";
        public static readonly string CAMERA_NAME_AR_DRONE_V1 = "AR Drone Camera";

        /// <summary>
        /// Third-of-frame boundaries set in StartCamera; for 320x240 they are 106, 214, 80 and 160.
        /// </summary>
        public int QuadLeftX;
        public int QuadRightX;
        public int QuadTopY;
        public int QuadBottomY;

        /// <summary>
        /// Correction amounts applied in SetCaptureImage to the capture-size frame, in the order
        /// saturation, brightness, contrast; a value of 0 skips that filter.
        /// </summary>
        public int Brightness = 0;
        public float Saturation = 0;
        public int Contrast = 0;

        /// <summary>
        /// Builds the indicator triangle, looks up the JPEG codec and creates one detector of each
        /// kind, each holding a reference to this camera.
        /// </summary>
        public Camera(TALBEREL talberel)
        {
            this.talberel = talberel;
            trianglePoints.Add(new AForge.IntPoint(10, 10));
            trianglePoints.Add(new AForge.IntPoint(20, 15));
            trianglePoints.Add(new AForge.IntPoint(10, 20));
            imageCodecInfo = getEncoderInfo(ImageFormat.Jpeg);            
            CameraBasicColorDetection = new CameraDetection.ColorDetection(talberel, this);
            CameraFaceDetection = new CameraDetection.FaceDetection(talberel, this);
            CameraMotionDetection = new CameraDetection.MotionDetection(talberel, this);
            CameraGlyphDetection = new CameraDetection.GlyphDetection(talberel, this);
            CameraCustomDetection = new CameraDetection.CustomDetection(talberel, this);
            CameraQRCodeDetection = new CameraDetection.QRCodeDetection(talberel, this);
            CameraCustomColorDetection = new CameraDetection.CustomColorDetection(talberel, this);
        }

        /// <summary>
        /// Every frame is normalized to this format before it is stored or recorded.
        /// </summary>
        public System.Drawing.Imaging.PixelFormat GetPixelFormat { get { return System.Drawing.Imaging.PixelFormat.Format24bppRgb; } }

        public int CaptureWidth { get { return captureWidth; } }
        public int CaptureHeight { get { return captureHeight; } }

        /// <summary>
        /// Converts the full-size frame to a new managed image on each call; the caller owns it.
        /// </summary>
        public System.Drawing.Image GetCurrentImage { get { return currentFrame.ToManagedImage(); } }
        /// <summary>
        /// Clones the converted image and disposes the intermediate, so the returned Bitmap is
        /// independent and owned by the caller.
        /// </summary>
        public System.Drawing.Bitmap GetCurrentBitmap { get { using (var image = currentFrame.ToManagedImage()) return (System.Drawing.Bitmap)image.Clone(); } }

        public System.Windows.Forms.Control SetPreviewControl { set { procPreview = value; } }

        /// <summary>
        /// Blocks frames exactly as a taken frame does: SetCaptureImage discards every frame until
        /// ReadyForNextFrame.
        /// </summary>
        public void ForceLock()
        {
            lockFrame = true;
        }

        /// <summary>
        /// True when any source is running: the drone or rover video flag, an existing local
        /// capture object, or a running HTTP or networked stream.
        /// </summary>
        public bool IsActive
        {
            get
            {
                if (talberel.ARDroneControl.IsVideoEnabled)
                    return true;

                if (talberel.BrookstoneRover.IsVideoEnabled)
                    return true;

                if (rSwitcher != null)
                    return true;

                if (jpegStream != null && jpegStream.IsRunning)
                    return true;

                if (ezbv4Video != null && ezbv4Video.IsRunning)
                    return true;

                return false;
            }
        }

        public void Dispose()
        {
            OnNewFrame = null;
            stopCameraWorker();
        }

        /// <summary>
        /// These overloads pass fresh unattached Controls for any preview not given, so that
        /// drawing lands nowhere visible.
        /// </summary>
        public void StartCamera(ValuePair videoCaptureDevice, int captureWidth, int captureHeight)
        {
            StartCamera(videoCaptureDevice, new Control(), new Control(), captureWidth, captureHeight);
        }

        public void StartCamera(ValuePair videoCaptureDevice, Control processedPreviewControl, int captureWidth, int captureHeight)
        {
            StartCamera(videoCaptureDevice, processedPreviewControl, new Control(), captureWidth, captureHeight);
        }

        /// <summary>
        /// Always stops any earlier source first, then resets the sizes, the frame gate and each
        /// detector's state before choosing a source from the key. Exceptions are logged, not
        /// thrown, so callers learn of a failed start only from the log and IsActive.
        /// </summary>
        public void StartCamera(ValuePair videoCaptureDevice, Control processedPreviewControl, Control realtimePreviewControl, int captureWidth, int captureHeight)
        {
            try
            {
                stopCameraWorker();

                this.captureHeight = captureHeight;
                this.captureWidth = captureWidth;

                // Clearing the gate here lets the first frame from the new source through even if
                // a consumer left it set.
                this.lockFrame = false;

                CameraBasicColorDetection.DisposeValues();
                CameraFaceDetection.DisposeValues();
                CameraMotionDetection.DisposeValues();
                CameraGlyphDetection.DisposeValues();
                CameraCustomDetection.DisposeValues();
                CameraQRCodeDetection.DisposeValues();
                CameraCustomColorDetection.DisposeValues();                

                // Must exist before any frame arrives, since SetCaptureImage draws into it; its
                // size fixes the size of NextFrame for this session.
                resizedFrame = new Bitmap(captureWidth, captureHeight, GetPixelFormat);

                // For example, width 320 gives QuadLeftX 106 and QuadRightX 214; height 240 gives
                // QuadTopY 80 and QuadBottomY 160.
                QuadLeftX = this.CaptureWidth / 3;
                QuadRightX = this.CaptureWidth - QuadLeftX;

                QuadTopY = this.CaptureHeight / 3;
                QuadBottomY = this.CaptureHeight - QuadTopY;
                
                // An empty key stops the old source and resets state without starting a new source
                // or raising OnStart.
                if (videoCaptureDevice.KeyAsString == string.Empty)
                    return;

                procPreview = processedPreviewControl;

                // Keys beginning with "HTTP" in any case are treated as a stream URL; the stream
                // object and its handlers are created once and reused across restarts.
                if (videoCaptureDevice.KeyAsString.StartsWith("HTTP", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (jpegStream == null)
                    {
                        jpegStream = new JPEGStream();
                        jpegStream.OnImageReady += jpegStream_OnImageReady;
                        jpegStream.OnStop += jpegStream_OnStop;
                    }

                    jpegStream.Start(videoCaptureDevice.KeyAsString, 10);
                }
                else if (videoCaptureDevice.KeyAsString.Equals(CAMERA_NAME_AR_DRONE_V1, StringComparison.InvariantCultureIgnoreCase))
                {
                    // These handlers are detached in stopCameraWorker, which runs at the top of
                    // every start, so repeated starts do not stack subscriptions.
                    talberel.ARDroneControl.OnImagecomplete += new ARDrone.DroneControl.OnImageCompleteHandler(ARDroneControl_OnImagecomplete);
                    talberel.ARDroneControl.StartVideo();
                }
                else if (videoCaptureDevice.KeyAsString.Equals(CAMERA_NAME_BROOKSTONE_ROVER_V1, StringComparison.InvariantCultureIgnoreCase))
                {
                    talberel.BrookstoneRover.OnImagecomplete += new BrookstoneRover.OnImageCompleteHandler(RoverCameraControl_OnImagecomplete);
                    talberel.BrookstoneRover.StartVideo();
                }
                else if (videoCaptureDevice.KeyAsString.Equals(CAMERA_NAME_EZBv4, StringComparison.InvariantCultureIgnoreCase))
                {
                }
                else if (videoCaptureDevice.KeyAsString.StartsWith(CAMERA_NAME_EZBv4, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Reached only for keys that begin with the name but are longer, because the
                    // exact name is matched by the branch just above, which starts nothing.
                    if (ezbv4Video == null)
                    {
                        ezbv4Video = new EZBv4Video();
                        ezbv4Video.OnImageReady += ezbv4Video_OnImageReady;
                        ezbv4Video.OnStop += ezbv4Video_OnStop;
                    }

                    int fps = 24;
                    // The key is lower-cased, the name is removed and the rest is split on ':'.
                    // The part before the first colon is the host, and a positive integer after it
                    // replaces the default 24 fps: a suffix ':15' gives 15, while ':0', ':abc' or
                    // no colon keep 24.
                    var split = videoCaptureDevice.KeyAsString.ToLower().Replace(CAMERA_NAME_EZBv4.ToLower(), string.Empty).Split(new char[] { ':' });
                    var ip = split[0];
                    int requestedFps;
                    if (split.Length > 1 && int.TryParse(split[1], out requestedFps) && requestedFps > 0)
                        fps = requestedFps;

                    ezbv4Video.Start(talberel, ip, fps);
                }
                else
                {
                    // Any other key is handed to VideoCaptureDevice as its device key
                    // (GetVideoCaptureDevices lists moniker strings); capture is requested at the
                    // session size, with the raw preview drawn into realtimePreviewControl.
                    rSwitcher = new Capture(new VideoCaptureDevice(videoCaptureDevice.KeyAsString));
                    rSwitcher.SetCaptureWidth(new System.Drawing.Size(captureWidth, captureHeight));
                    rSwitcher.SetOnCaptureCompleteDelegate(delegate(Bitmap Bitmap)
                    {
                        Switcher_OnCaptureComplete(Bitmap);
                    });
                    rSwitcher.SetPreviewControl(realtimePreviewControl);
                    rSwitcher.StartCapture();
                }

                // Raised for every non-empty key that gets this far, including the exact
                // device-name key that starts no source.
                if (OnStart != null)
                    OnStart();

            #region Logging
                talberel.Log(false, "Camera started -->  Device Name: {0}  Width: {1}  Height: {2}", videoCaptureDevice.Text, captureWidth, captureHeight);
            #endregion
            }
            catch (Exception ex)
            {
            #region Logging
                talberel.Log(false, "Camera start error: {0}  Width: {1}  Height: {2}", ex.ToString(), captureWidth, captureHeight);
            #endregion
            }
        }

        /// <summary>
        /// A stream that stops by itself runs the full StopCamera, so OnStop subscribers and the
        /// log see the stop.
        /// </summary>
        void ezbv4Video_OnStop()
        {
            StopCamera();
        }

        void jpegStream_OnStop()
        {
            StopCamera();            
        }

        /// <summary>
        /// Tears down every kind of source whether or not it is the active one, and can be called
        /// when nothing is running. Removing a handler with a new delegate instance works because
        /// delegates compare equal by target and method. It also ends any recording and frees all
        /// frame buffers, leaving NextFrame and NextFrameColorDetection null.
        /// </summary>
        public void stopCameraWorker()
        {
            if (talberel.ARDroneControl.IsVideoEnabled)
                talberel.ARDroneControl.StopVideo();

            talberel.ARDroneControl.OnImagecomplete -= new ARDrone.DroneControl.OnImageCompleteHandler(ARDroneControl_OnImagecomplete);

            if (talberel.BrookstoneRover.IsVideoEnabled)
                talberel.BrookstoneRover.StopVideo();

            talberel.BrookstoneRover.OnImagecomplete -= new BrookstoneRover.OnImageCompleteHandler(RoverCameraControl_OnImagecomplete);

            if (jpegStream != null)
                jpegStream.Stop();

            if (ezbv4Video != null)
                ezbv4Video.Stop();

            if (rSwitcher != null)
            {
                rSwitcher.StopCapture();
                rSwitcher.Dispose();
                rSwitcher = null;
            }

            // Clearing the name and closing the writer here ends a recording at once, unlike
            // AVIStopRecording, which waits for the next frame.
            AVIFileName = string.Empty;

            if (AVIWriter != null && AVIWriter.IsOpen)
            {
                AVIWriter.Close();
                AVIWriter.Dispose();
                AVIWriter = null;
            }

            if (resizedFrame != null)
            {
                resizedFrame.Dispose();
                resizedFrame = null;
            }

            if (currentFrameRGB24 != null)
            {
                currentFrameRGB24.Dispose();
                currentFrameRGB24 = null;
            }

            if (currentFrameRGB24_Clone != null)
            {
                currentFrameRGB24_Clone.Dispose();
                currentFrameRGB24_Clone = null;
            }

            if (currentFrame != null)
            {
                currentFrame.Dispose();
                currentFrame = null;
            }
        }

        /// <summary>
        /// Same teardown as stopCameraWorker, plus OnStop and a log line; StartCamera calls the
        /// worker directly, so a restart does not raise OnStop.
        /// </summary>
        public void StopCamera()
        {
            stopCameraWorker();

            if (OnStop != null)
                OnStop();

            talberel.Log(false, "Camera stopped");
        }

        /// <summary>
        /// Builds the selection list: a default entry first, then the three fixed names, then one
        /// entry per local capture device, keyed by its moniker string with its name as display
        /// text.
        /// </summary>
        public static ValuePair[] GetVideoCaptureDevices()
        {
            List<ValuePair> devices = new List<ValuePair>();
            devices.Add(new ValuePair());
            devices.Add(new ValuePair(CAMERA_NAME_EZBv4));
            devices.Add(new ValuePair(CAMERA_NAME_AR_DRONE_V1));
            devices.Add(new ValuePair(CAMERA_NAME_BROOKSTONE_ROVER_V1));

            foreach (VideoCaptureDevice device in new VideoCaptureDeviceCollection().Devices)
                devices.Add(new ValuePair(device.MonikerString, device.Name));

            return devices.ToArray();
        }

        /// <summary>
        /// Redraws the frame into a 24bpp bitmap of the same size and disposes the source bitmap;
        /// SetCaptureImage then owns the copy.
        /// </summary>
        void ezbv4Video_OnImageReady(Bitmap bmp)
        {
            var resizedBitmap = new Bitmap(bmp.Width, bmp.Height, GetPixelFormat);
            using (var g = Graphics.FromImage(resizedBitmap))
            {
                g.DrawImage(bmp, 0, 0);
            }

            bmp.Dispose();
            SetCaptureImage(resizedBitmap);
        }

        /// <summary>
        /// The other sources pass their bitmap straight through, and SetCaptureImage disposes it in
        /// every case, so a source must not reuse it.
        /// </summary>
        void jpegStream_OnImageReady(Bitmap img)
        {            
            SetCaptureImage(img);
        }

        void RoverCameraControl_OnImagecomplete(Bitmap Bitmap)
        {
            SetCaptureImage(Bitmap);
        }

        void ARDroneControl_OnImagecomplete(Bitmap Bitmap)
        {
            SetCaptureImage(Bitmap);
        }

        void Switcher_OnCaptureComplete(Bitmap Bitmap)
        {
            SetCaptureImage(Bitmap);
        }

        /// <summary>
        /// Scans the registered codecs for one whose format GUID matches, and returns null when
        /// none does.
        /// </summary>
        ImageCodecInfo getEncoderInfo(ImageFormat format)
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo encoder in encoders)
                if (encoder.FormatID == format.Guid)
                    return encoder;
            return null;
        }

        /// <summary>
        /// Writes selectedFrameRate * AVIIntroLength identical title frames, then selectedFrameRate
        /// fade-out frames, into the writer that has just been opened, all at the recording's frame
        /// size. With the defaults of 10 fps and 5 that is 50 title frames plus 10 fade frames.
        /// </summary>
        private void addAVIIntro(int width, int height)
        {
            Bitmap bmp = new Bitmap(width, height, GetPixelFormat);

            float textTop = 0;
            float textLeft = 0;
            // Taken once, so every intro frame shows the same time and date in the top-left
            // corner.
            string style = DateTime.Now.ToString("hh:mm tt \n MM/dd/yyyy");

            Font textFont = new Font(FontFamily.GenericSansSerif, 30, FontStyle.Bold);
            Font timeFont = new Font(FontFamily.GenericSansSerif, 15, FontStyle.Regular);

            // Measure the text.
            Graphics graph = Graphics.FromImage(bmp);
            SizeF textSize = graph.MeasureString(AVIIntroText, textFont);
            graph.Dispose();
           
            // Centers the title: for a 320x240 frame and text measuring 200x46, left = 160 - 100 =
            // 60 and top = 120 - 23 = 97.
            textTop = (height / 2 - textSize.Height / 2);
            textLeft = (width / 2 - textSize.Width / 2);
            
            for (int i = 0; i < selectedFrameRate * AVIIntroLength; i++)
            {
                Graphics gfx = Graphics.FromImage(bmp);
                gfx.Clear(AVIIntroBGColor);
                using (Brush textBrush = new SolidBrush(AVIIntroFGColor))
                    gfx.DrawString(AVIIntroText, textFont, textBrush, textLeft, textTop);
                gfx.DrawString(style, timeFont, Brushes.Black, 5, 5);
                gfx.Dispose();

                AVIWriter.WriteVideoFrame(bmp);
            }

            // Alpha falls by 255/rate per frame: at 10 fps the step is 25.5, so i = 0 gives 255
            // and i = 9 gives (int)25.5 = 25; it never reaches 0.
            float alphaStep = 255f / selectedFrameRate;

            for (int i = 0; i < selectedFrameRate; i++)
            {
                Graphics gfx = Graphics.FromImage(bmp);
                int a = (int)(255 - alphaStep * i);
                Color fade = Color.FromArgb(a, AVIIntroBGColor);
                Color nfade = Color.FromArgb(a, AVIIntroFGColor);
                Color fade2 = Color.FromArgb(a, 0, 0, 0);
                gfx.Clear(fade);
                using (Brush textBrush = new SolidBrush(nfade))
                    gfx.DrawString(AVIIntroText, textFont, textBrush, textLeft, textTop);
                using (Brush timeBrush = new SolidBrush(fade2))
                    gfx.DrawString(style, timeFont, timeBrush, 5, 5);
                gfx.Dispose();

                AVIWriter.WriteVideoFrame(bmp);
            }

            bmp.Dispose();
            textFont.Dispose();
            timeFont.Dispose();
        }

        /// <summary>
        /// Takes ownership of bmIn and disposes it on every path. It runs on the source's thread,
        /// and when something fails the error is logged and the gate stays set, so the pipeline
        /// still waits for ReadyForNextFrame.
        /// </summary>
        public void SetCaptureImage(Bitmap bmIn)
        {
            // Drops frames while the previous one is still being consumed, and disposes the
            // dropped bitmap so it is not leaked.
            if (lockFrame)
            {
                bmIn.Dispose();
                return;
            }
            lockFrame = true;

            Bitmap outputImg = null;            

            try
            {
                // A frame in any other pixel format is redrawn into a new 24bpp bitmap; a matching
                // frame is cloned, so outputImg can be disposed independently of bmIn.
                if (bmIn.PixelFormat != GetPixelFormat)
                {
                    outputImg = new Bitmap(bmIn.Width, bmIn.Height, GetPixelFormat);

                    using (Graphics gfx = Graphics.FromImage(outputImg))
                    {
                        gfx.DrawImage(bmIn, 0, 0);
                    }
                }
                else
                {
                    outputImg = (Bitmap)bmIn.Clone();
                }

                if (AVIWriter != null)
                {
                    try
                    {
                        // Opens the file on the first frame after AVIStartRecording, at this
                        // frame's full source size rather than the capture size, and writes the
                        // intro before the first real frame.
                        if (!AVIWriter.IsOpen && AVIFileName != string.Empty)
                        {
                            AVIWriter.Open(AVIFileName, outputImg.Width, outputImg.Height, selectedFrameRate, selectedVideoCodec);
                            if (AVIShowIntro)
                                addAVIIntro(outputImg.Width, outputImg.Height);
                            AVIPauseRecording = false;
                        }
                        else if (AVIWriter.IsOpen && AVIFileName == string.Empty)
                        {
                            AVIWriter.Close();
                        }

                        // Frames are written at full source size; paused frames are skipped while
                        // the writer stays open.
                        if (AVIWriter.IsOpen && !AVIPauseRecording)
                        {
                            AVIWriter.WriteVideoFrame(outputImg);                            
                        }
                    }
                    catch (Exception ex)
                    {
                        // An open or write failure clears the file name, so the next frame takes
                        // the close branch and recording ends.
                        AVIFileName = string.Empty;
                        talberel.Log(false, "Set capture image (avi) error: " + ex.Message);
                    }
                }

                if (currentFrame != null)
                    currentFrame.Dispose();

                currentFrame = UnmanagedImage.FromManagedImage(outputImg);

                using (Graphics graphics = Graphics.FromImage(resizedFrame))
                {
                    // Scales the frame to the session size set in StartCamera whatever the
                    // source's own size, stretching it if the aspect ratio differs.
                    graphics.DrawImage(outputImg, 0, 0, CaptureWidth, CaptureHeight);
                }

                if (currentFrameRGB24 != null)
                    currentFrameRGB24.Dispose();

                currentFrameRGB24 = UnmanagedImage.FromManagedImage(resizedFrame);

                    //Color filter
                if (Saturation != 0)
                {
                    var filter = new SaturationCorrection(Saturation);
                    filter.ApplyInPlace(currentFrameRGB24);
                }

                if (Brightness != 0)
                {
                    var filter = new BrightnessCorrection(Brightness);
                    filter.ApplyInPlace(currentFrameRGB24);
                }

                if (Contrast != 0)
                {
                    var filter = new ContrastCorrection(Contrast);
                    filter.ApplyInPlace(currentFrameRGB24);
                }

                if (currentFrameRGB24_Clone != null)
                    currentFrameRGB24_Clone.Dispose();

                // The clone is made after the filters so detection sees the corrected image, and
                // it is a separate copy so preview drawing does not touch NextFrame.
                currentFrameRGB24_Clone = currentFrameRGB24.Clone();

                if (OnNewFrame != null)
                {
                    // Handlers run on a fresh thread so this source callback returns at once; the
                    // gate stays set until ReadyForNextFrame is called.
                    System.Threading.Thread t1 = new System.Threading.Thread(OnNewFrame.Invoke);
                    t1.Name = "onnewframe";
                    t1.Start();
                }                
            }
            catch (Exception ex)
            {
                talberel.Log(false, "SetCameraImage Error: " + ex.ToString());
            }
            finally
            {
                // The working bitmap and the input are released on every path, including errors;
                // the frame data survives only in the unmanaged copies.
                if (outputImg != null)
                    outputImg.Dispose();
                outputImg = null;

                //Dispose of original bitmap
                bmIn.Dispose();
                bmIn = null;
            }
        }

        /// <summary>
        /// Reopens the gate so the next incoming frame is accepted; frames that arrived before this
        /// call have already been discarded.
        /// </summary>
        public void ReadyForNextFrame()
        {
            lockFrame = false;
        }

        public void UpdatePreview(byte gridTransparency)
        {
            GridTransparency = gridTransparency;
            UpdatePreview();
        }

        /// <summary>
        /// Renders only while a frame is held (lockFrame set), so it has to run during new-frame
        /// handling, before ReadyForNextFrame; otherwise it logs and returns.
        /// </summary>
        public void UpdatePreview()
        {
            if (!lockFrame)
            {
                talberel.Log(false, "Attempted to render frame without lockData in ready state");
                return; //ignore the request. The next picture will be set next render
            }

            if (!IsActive)
                return;

            try
            {
                // Lines sit at the third-of-frame boundaries that GetHorizLocation and
                // GetVerticalLocation use, so the preview shows the regions that positions are
                // reported in.
                if (GridTransparency > 1)
                {
                    Color a = Color.FromArgb(GridTransparency, Color.Red);

                    Drawing.Line(currentFrameRGB24_Clone, new AForge.IntPoint(QuadLeftX, 0), new AForge.IntPoint(QuadLeftX, CaptureHeight), a);
                    Drawing.Line(currentFrameRGB24_Clone, new AForge.IntPoint(QuadRightX, 0), new AForge.IntPoint(QuadRightX, CaptureHeight), a);
                    Drawing.Line(currentFrameRGB24_Clone, new AForge.IntPoint(0, QuadTopY), new AForge.IntPoint(CaptureWidth, QuadTopY), a);
                    Drawing.Line(currentFrameRGB24_Clone, new AForge.IntPoint(0, QuadBottomY), new AForge.IntPoint(CaptureWidth, QuadBottomY), a);
                }

                if (AVIWriter != null && AVIWriter.IsOpen)
                {
                    // A paused recording shows two short vertical bars at x 10 and 15; an active
                    // recording shows the triangle.
                    if (AVIPauseRecording)
                    {
                        Drawing.Line(currentFrameRGB24_Clone, new AForge.IntPoint(10, 10), new AForge.IntPoint(10, 20), System.Drawing.Color.Red);
                        Drawing.Line(currentFrameRGB24_Clone, new AForge.IntPoint(15, 10), new AForge.IntPoint(15, 20), System.Drawing.Color.Red);
                    }
                    else
                    {
                        Drawing.Polygon(currentFrameRGB24_Clone, trianglePoints, System.Drawing.Color.Red);
                    }
                }
                                
                using (Graphics graphics = procPreview.CreateGraphics())
                using (Bitmap preview = currentFrameRGB24_Clone.ToManagedImage())
                {
                    // Draws the marked copy stretched to the control's current size, independent
                    // of the capture size.
                    graphics.DrawImage(preview, 0, 0, procPreview.Width, procPreview.Height);
                }
            }
            catch (Exception ex)
            {
                talberel.Log(false, "CameraControl update error {0}", ex);
            }
        }

        public enum VideoCodec
        {
            MPEG4,
            WMV1,
            WMV2,
            MSMPEG4v2,
            MSMPEG4v3,
            H263P
        }

        /// <summary>
        /// Maps each of the six members onto the FFMPEG codec of the same name; any other value
        /// keeps the previously selected codec, which is WMV2 by default.
        /// </summary>
        public void AVIStartRecording(string filename, VideoCodec videoCodec, int frameRate)
        {
            if (videoCodec == VideoCodec.H263P)
                selectedVideoCodec = FFMPEG.VideoCodec.H263P;
            else if(videoCodec == VideoCodec.MPEG4)
                selectedVideoCodec = FFMPEG.VideoCodec.MPEG4;
            else if (videoCodec == VideoCodec.MSMPEG4v2)
                selectedVideoCodec = FFMPEG.VideoCodec.MSMPEG4v2;
            else if (videoCodec == VideoCodec.MSMPEG4v3)
                selectedVideoCodec = FFMPEG.VideoCodec.MSMPEG4v3;
            else if (videoCodec == VideoCodec.WMV1)
                selectedVideoCodec = FFMPEG.VideoCodec.WMV1;
            else if (videoCodec == VideoCodec.WMV2)
                selectedVideoCodec = FFMPEG.VideoCodec.WMV2;
            AVIStartRecording(filename, frameRate);
        }

        /// <summary>
        /// Only arms recording: it sets the frame rate and target path and creates missing
        /// directories, and the file is opened by the next frame SetCaptureImage accepts. Errors,
        /// including no active source or a recording already open, are logged rather than thrown.
        /// </summary>
        public void AVIStartRecording(string filename, int frameRate)
        {
            try
            {
                if (AVIWriter == null)
                {
                    AVIWriter = new FFMPEG.VideoFileWriter();
                }

                if (!IsActive)
                    throw new Exception("No Camera Source. Please choose Source in Camera Tab.");

                if (AVIWriter.IsOpen)
                    throw new Exception("You must stop the previous AVI recording before starting a new one.");

                AVIPauseRecording = false;

                //Auto create the directory if needed
                string directory = Path.GetDirectoryName(filename);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                selectedFrameRate = frameRate;
                AVIFileName = filename;
            }
            catch (Exception ex)
            {
                talberel.Log(false, "Start avi error {0}", ex.Message);
            }
        }

        /// <summary>
        /// Reports the writer's state, so it turns true only once a frame has opened the file, and
        /// stays true after AVIStopRecording until the next frame closes it.
        /// </summary>
        public bool AVIIsRecording { get { if (AVIWriter == null) return false; return AVIWriter.IsOpen; } }

        public void AVIStopRecording()
        {
            try
            {
                // Only clears the name; SetCaptureImage closes the writer on the next frame.
                AVIFileName = string.Empty;
            }
            catch (Exception ex)
            {
                talberel.Log(false, "Stop avi error {0}", ex.Message);
            }
        }

        /// <summary>
        /// JPEG quality, normally 0-100, held as a long to match the EncoderParameter overload used
        /// when saving.
        /// </summary>
        public long SnapshotQuality = 90;
        public void SaveImageAsJPEG(string filename, byte Quality)
        {
            SnapshotQuality = (long)Quality;
            SaveImageAsJPEG(filename);
        }

        /// <summary>
        /// Saves the full-resolution frame, taken before scaling and colour correction, at the
        /// current SnapshotQuality; any error is logged together with the file name.
        /// </summary>
        public void SaveImageAsJPEG(string filename)
        {
            try
            {
                //Auto create the directory if needed
                string directory = Path.GetDirectoryName(filename);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                System.Drawing.Imaging.EncoderParameters encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                System.Drawing.Imaging.EncoderParameter jpegQualityParam = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, SnapshotQuality);

                encoderParams.Param[0] = jpegQualityParam;

                Bitmap bmp = currentFrame.ToManagedImage();
                bmp.Save(filename, imageCodecInfo, encoderParams);
                bmp.Dispose();
            }
            catch (Exception ex)
            {
                talberel.Log(false, "Snapshot error {0}  {1}", filename, ex);
            }
        }

        /// <summary>
        /// Strict comparisons put the boundaries in Middle: with 106 and 214, x 105 is Left, 106
        /// through 214 is Middle and 215 is Right.
        /// </summary>
        internal ObjectLocation.HorizontalLocationEnum GetHorizLocation(int x)
        {
            if (x < QuadLeftX)
                return ObjectLocation.HorizontalLocationEnum.Left;

            if (x > QuadRightX)
                return ObjectLocation.HorizontalLocationEnum.Right;

            return ObjectLocation.HorizontalLocationEnum.Middle;
        }

        internal ObjectLocation.HorizontalLocationEnum RelativeX(int x) { return GetHorizLocation(x); }
        internal ObjectLocation.VerticalLocationEnum RelativeY(int y) { return GetVerticalLocation(y); }

        /// <summary>
        /// Same rule vertically: with 80 and 160, y 79 is Top, 80 through 160 is Middle and 161 is
        /// Bottom.
        /// </summary>
        internal ObjectLocation.VerticalLocationEnum GetVerticalLocation(int y)
        {
            if (y < QuadTopY)
                return ObjectLocation.VerticalLocationEnum.Top;

            if (y > QuadBottomY)
                return ObjectLocation.VerticalLocationEnum.Bottom;

            return ObjectLocation.VerticalLocationEnum.Middle;
        }
    }
}
