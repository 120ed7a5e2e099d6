/*
 * A Windows Forms control that plays a video file by decoding frames with VideoFileReader on a
 * BackgroundWorker and drawing each frame stretched to the control's size. The public methods run
 * on the UI thread and steer the worker only through the _mediaState field. PlayFile stops any
 * current playback and starts the worker, Pause and Resume switch the state while the worker is
 * busy, and Stop sets Stopped and waits for the worker to finish. The worker reads the state
 * between frames, so a change takes effect after the current frame or pause interval.
 */
using System;
using System.Threading;
using System.Drawing;
using FFMPEG;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;

namespace TALBEREL
{
    public class VideoPlayer : UserControl
    {
        #region Enums
        public enum MediaStateEnum
        {
            Stopped,
            Playing,
            Paused
        }
        #endregion
        #region Delegates Event Handlers

        public delegate void OnPlayingFrameHandler(int frameNumber);
        public delegate void OnBeginPlayingHandler(string codecName, long frameRate, int height, int width);
        public delegate void OnErrorHandler(string message);
        public delegate void OnCompletedHandler();

        public event OnPlayingFrameHandler OnPlayingFrame;
        public event OnBeginPlayingHandler OnBeginPlaying;
        public event OnErrorHandler OnError;
        public event OnCompletedHandler OnCompleted;

        #endregion

        #region Private Members
        private BackgroundWorker playingThread = new BackgroundWorker();
        private string _filename = string.Empty;
        /// <summary>
        /// -1 means use the file's own frame rate; PlayFile sets it on every call.
        /// </summary>
        private int _requestedFrameRate = -1;
        /// <summary>
        /// Written by the UI thread and read by the worker between frames; volatile makes the
        /// worker see each write.
        /// </summary>
        private volatile MediaStateEnum _mediaState;
        private bool _repeat;
        private int _currentFrame;
        private IContainer components;
        #endregion

        #region Constructors
        public VideoPlayer()
        {
            InitializeComponent();

            this.playingThread.DoWork += new DoWorkEventHandler(this._DoWork);
            this.playingThread.WorkerSupportsCancellation = true;
            this.playingThread.WorkerReportsProgress = false;
            this.playingThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this._Complete);
        }

        #endregion

        #region Properties

        public int CurrentFrame { get { return this._currentFrame; } internal set { this._currentFrame = value; } }
        public MediaStateEnum GetMediaState { get { return _mediaState; } }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs after DoWork has finished, by which point the worker's finally block has already
        /// set Stopped.
        /// </summary>
        private void _Complete(object sender, RunWorkerCompletedEventArgs e)
        {
            this._mediaState = MediaStateEnum.Stopped;
        }
        /// <summary>
        /// Each pass of the outer loop opens the file again from the start. A new pass begins only
        /// when _repeat is set and the previous pass ended because the frames ran out, not because
        /// of Stop or an error.
        /// </summary>
        private void _DoWork(object sender, DoWorkEventArgs e)
        {

            try
            {
                do
                {
                    VideoFileReader video = new VideoFileReader();
                    try
                    {
                        this._mediaState = MediaStateEnum.Playing;
                        video.Open(this._filename);
                        if (!video.IsOpen)
                            throw new Exception("File could not be opened");

                        // Once taken from the file, the rate stays in the field, so repeat passes
                        // keep it.
                        if (this._requestedFrameRate == -1)
                            this._requestedFrameRate = video.FrameRate;

                        if (this.OnBeginPlaying != null)
                            this.OnBeginPlaying(video.CodecName, _requestedFrameRate, video.Height, video.Width);

                        // Milliseconds to wait between frames; for example, 25 frames per second
                        // gives 40 ms, and rates above 1000 give 0, so no sleep happens. A rate of
                        // 0 throws here and ends in the catch block below.
                        int delay = 1000 / this._requestedFrameRate;

                        this.CurrentFrame = 0;
                        while (true)
                        {
                            if (this._mediaState == MediaStateEnum.Playing)
                            {
                                Bitmap b = video.ReadVideoFrame();

                                if (b == null)
                                    break;
                                else
                                {
                                    using (Graphics clear = this.CreateGraphics())
                                    {
                                        // The frame is scaled to the control's current width and
                                        // height on every draw.
                                        clear.DrawImage(b, 0, 0, this.Width, this.Height);
                                    }
                                    this.CurrentFrame++;
                                    if (this.OnPlayingFrame != null)
                                        this.OnPlayingFrame(this.CurrentFrame);

                                    // The bitmap is released once drawn; OnPlayingFrame handlers
                                    // get only the frame count, which starts at 1 for the first
                                    // frame.
                                    b.Dispose();

                                    if (delay > 0)
                                        System.Threading.Thread.Sleep(delay);
                                }
                            }
                            else if (this._mediaState == MediaStateEnum.Paused)
                            {
                                // While paused the worker polls the state every 250 ms, so Resume
                                // or Stop can take up to that long to be noticed.
                                System.Threading.Thread.Sleep(250);
                            }
                            // Disposal of the control ends playback without waiting for the end of
                            // the file.
                            if (this.Disposing)
                                return;

                            if (this._mediaState == MediaStateEnum.Stopped)
                                return;
                        }
                    }
                    catch (Exception EX)
                    {
                        if (this.OnError != null)
                            this.OnError(EX.ToString());
                        // A failed file is not retried by repeat.
                        this._mediaState = MediaStateEnum.Stopped;
                    }
                    finally
                    {
                        // The reader is closed if open and disposed on every pass, including after
                        // errors.
                        if (video.IsOpen)
                            video.Close();

                        video.Dispose();
                    }

                    // Stopped here means Stop was called or an error occurred; otherwise the end
                    // of the frames was reached, and the loop restarts only if repeat is on.
                    if (this._mediaState == MediaStateEnum.Stopped)
                        return;
                } while (this._repeat);
            }
            finally
            {
                // Runs on every exit, including the early returns, so OnCompleted is raised once
                // per playback, on the worker thread.
                this._mediaState = MediaStateEnum.Stopped;
                if (this.OnCompleted != null)
                    this.OnCompleted();
            }
        }

        #endregion

        #region Public Methods

        public void PlayFile(string filename)
        {
            this.PlayFile(filename, -1, false);
        }
        public void PlayFile(string filename, bool repeat)
        {
            this.PlayFile(filename, -1, repeat);
        }
        public void PlayFile(string filename, int frameRate)
        {
            this.PlayFile(filename, frameRate, false);
        }
        /// <summary>
        /// Any current playback is stopped and waited for before the file check, so a missing file
        /// still stops what was playing before the exception is thrown.
        /// </summary>
        public void PlayFile(string filename, int frameRate, bool repeat)
        {
            this.Stop();
            if (!File.Exists(filename))
                throw new Exception(string.Format("File '{0}' not found.", filename));

            this._repeat = repeat;
            this._requestedFrameRate = frameRate;
            this._filename = filename;
            this.playingThread.RunWorkerAsync();
        }
        public void Stop()
        {
            this._mediaState = MediaStateEnum.Stopped;
            if (this.playingThread.IsBusy)
            {
                this.playingThread.CancelAsync();
                // BackgroundWorker clears IsBusy only when its completion runs back on the UI
                // thread, so messages are pumped here until that happens; the worker itself ends
                // because _mediaState is now Stopped.
                while (this.playingThread.IsBusy)
                    Application.DoEvents();
            }
        }
        public void Pause()
        {
            // Ignored when no playback is running.
            if (this.playingThread.IsBusy)
                this._mediaState = MediaStateEnum.Paused;
        }
        public void Resume()
        {
            if (this.playingThread.IsBusy)
                this._mediaState = MediaStateEnum.Playing;
        }
        #endregion

        #region Component Initialization

        /// <summary>
        /// Disposes the designer component container before the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // VideoPlayer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "VideoPlayer";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
