/*
 * Tests VideoPlayer on a file it writes. The constructor, on the UiThread, encodes six
 * solid-colour 64x48 frames as MPEG-4 at 10 frames a second, hosts the player in a shown form, and
 * turns its events into strings in a BlockingCollection. OnPlayingFrame records the frame number
 * and times the span from frame 1 to frame 6. Each test plays, pauses, resumes or stops on the
 * UiThread and reads events in order with Next.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using TALBEREL;

namespace Tests
{
    public class VideoPlayerTests : IDisposable
    {
        /// <summary>
        /// Six colours give six frames; the last, magenta, is what stays on the control.
        /// </summary>
        private static readonly Color[] Colors = { Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Cyan, Color.Magenta };
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".avi");
        private Form form;
        private VideoPlayer player;
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();
        private int frames;
        private readonly Stopwatch clock = new Stopwatch();
        private long playTime;

        public VideoPlayerTests()
        {
            // Controls have to be created on the UiThread, so the whole setup runs there.
            UiThread.Run(Open);
        }

        private void Open()
        {
            using (var writer = new FFMPEG.VideoFileWriter())
            {
                writer.Open(file, 64, 48, 10, FFMPEG.VideoCodec.MPEG4);
                foreach (var color in Colors)
                    using (var frame = new Bitmap(64, 48))
                    {
                        using (var g = Graphics.FromImage(frame))
                            g.Clear(color);
                        writer.WriteVideoFrame(frame);
                    }
                writer.Close();
            }
            form = new Form();
            player = new VideoPlayer();
            player.Size = new Size(64, 48);
            form.Controls.Add(player);
            form.Show();
            // The handler takes height before width but formats width first, giving "begin mpeg4
            // 64x48".
            player.OnBeginPlaying += (codec, rate, height, width) => events.Add(string.Format("begin {0} {1}x{2}", codec, width, height));
            player.OnPlayingFrame += n =>
            {
                frames = n;
                // The clock starts at frame 1 and is read at frame 6, so playTime covers the five
                // frames in between.
                if (n == 1)
                    clock.Restart();
                if (n == Colors.Length)
                {
                    playTime = clock.ElapsedMilliseconds;
                    events.Add("last frame");
                }
            };
            player.OnCompleted += () => events.Add("completed " + frames);
            player.OnError += message => events.Add("error " + message);
        }

        public void Dispose()
        {
            UiThread.Run(() =>
            {
                // Stops playback before the form and player are disposed.
                player.Stop();
                form.Dispose();
            });
            File.Delete(file);
        }

        private string Next()
        {
            // Each event gets up to 15 s to arrive.
            Assert.True(events.TryTake(out string e, 15000), "no event");
            return e;
        }

        [Fact]
        public void PlaysAFileOntoTheControl()
        {
            UiThread.Run(() =>
            {
                player.PlayFile(file);
                Assert.Equal("begin mpeg4 64x48", Next());
                Assert.Equal("last frame", Next());
                Assert.Equal("completed 6", Next());
                using (var screen = new Bitmap(64, 48))
                {
                    using (var g = Graphics.FromImage(screen))
                        g.CopyFromScreen(player.PointToScreen(Point.Empty), Point.Empty, screen.Size);
                    Color shown = screen.GetPixel(32, 24);
                    Assert.True(shown.R > 200 && shown.G < 60 && shown.B > 200, "the last frame, magenta, is on the control: " + shown);
                }

                // At 50 frames a second, the five frames after the first take 100 ms.
                player.PlayFile(file, 50);
                // Skips the begin event.
                Next();
                Assert.Equal("last frame", Next());
                // The lower bound of 90 leaves a little slack under the expected 100 ms.
                Assert.InRange(playTime, 90, 5000);
                Assert.Equal("completed 6", Next());
            });
        }

        [Fact]
        public void PausesResumesAndStops()
        {
            UiThread.Run(() =>
            {
                // At 2 frames a second the frames are 500 ms apart; the loop waits up to 10 s for
                // frame 2.
                player.PlayFile(file, 2);
                Next();
                for (int i = 0; frames < 2 && i < 1000; i++)
                    Thread.Sleep(10);
                player.Pause();
                // After a 100 ms settle, a full second passes with no new frame, which at 2 frames
                // a second would otherwise bring at least one.
                Thread.Sleep(100);
                int held = frames;
                Thread.Sleep(1000);
                Assert.Equal(held, frames);
                Assert.Equal(VideoPlayer.MediaStateEnum.Paused, player.GetMediaState);
                player.Resume();
                Assert.Equal("last frame", Next());
                Assert.Equal("completed 6", Next());

                // Reset so the count checked below belongs to this run.
                frames = 0;
                player.PlayFile(file, 2);
                Next();
                player.Stop();
                Assert.StartsWith("completed", Next());
                // Stopped before the end, fewer than all six frames were played.
                Assert.True(frames < 6);
            });
        }

        [Fact]
        public void RepeatsUntilStopped()
        {
            UiThread.Run(() =>
            {
                // Passing true repeats the file, so each pass starts with another begin event.
                player.PlayFile(file, true);
                Assert.StartsWith("begin", Next());
                Assert.Equal("last frame", Next());
                Assert.StartsWith("begin", Next());
                Assert.Equal("last frame", Next());
                player.Stop();
                Assert.StartsWith("completed", Next());
            });
        }

        [Fact]
        public void MissingFileThrows()
        {
            UiThread.Run(() =>
            {
                var e = Assert.Throws<Exception>(() => player.PlayFile("/nowhere/none.avi"));
                // The message must match exactly, including the path in quotes.
                Assert.Equal("File '/nowhere/none.avi' not found.", e.Message);
            });
        }
    }
}
