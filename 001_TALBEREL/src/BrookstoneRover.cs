using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TALBEREL
{
    /// <summary>
    /// Drives the rover over two TCP links to the same host: a command link that carries the
    /// handshake, drive and infrared packets, and a video link whose bytes are scanned for JPEG
    /// frames on a background worker.
    /// </summary>
    public class BrookstoneRover
    {
        System.Net.Sockets.TcpClient tcpClient = new System.Net.Sockets.TcpClient();
        System.Net.Sockets.TcpClient tcpVideoClient = new System.Net.Sockets.TcpClient();
        private bool isConnected = false;
        private System.Timers.Timer speedChanger = new System.Timers.Timer();
        private BackgroundWorker backgroundWorker1 = new BackgroundWorker();



        private TALBEREL _talberel { get; set; }
        /// <summary>
        /// Determines if the the Brookstone Rover 2.0 is connected to EZ-B
        /// </summary>
        public bool IsConnected
        {
            get { return isConnected; }
        }

        protected internal BrookstoneRover(TALBEREL talberel)
        {
            _talberel = talberel;

            //Assign our speed changing event
            speedChanger.Elapsed += AdjustSpeed;
            speedChanger.Interval = 50;

            backgroundWorker1.DoWork += BackgroundWorker1_DoWork;
            backgroundWorker1.WorkerSupportsCancellation = true;
            backgroundWorker1.WorkerReportsProgress = false;
        }

        public delegate void OnImageCompleteHandler(System.Drawing.Bitmap bitmap);
        public event OnImageCompleteHandler OnImagecomplete;
        /// <summary>
        /// Determines if the video stream of the Brookstone Rover 2.0 is running
        /// </summary>
        public bool IsVideoEnabled
        {
            get { return backgroundWorker1.IsBusy; }
        }

        public delegate void OnConnectionStatusChangedHandler(bool connectionStatus);
        public event OnConnectionStatusChangedHandler OnConnectionStatusChanged;

        /// <summary>
        /// Every packet starts with the same four-byte prefix and is zero elsewhere. Callers then
        /// set individual offsets, and length must be at least 4.
        /// </summary>
        private byte[] GenerateByteArray(int length)
        {
            byte[] tb = new byte[length];
            for (int i = 0; i < length; i++)
            {
                tb[i] = 0;
            }
            tb[0] = 0x4D;
            tb[1] = 0x4F;
            tb[2] = 0x5F;
            tb[3] = 0x4F;
            return tb;
        }

        private void BackgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            int bufferSize = 1024 * 2;
            tcpVideoClient.ReceiveTimeout = 500;
            tcpVideoClient.ReceiveBufferSize = bufferSize;

            startedJPGCapture = false;
            jpgCaptureBuffer.Clear();

            byte[] buffer = new byte[bufferSize];
            
            // The loop ends on cancellation or when the rover closes the link. Timeouts and read
            // errors are swallowed, and the 500 ms receive timeout keeps CancellationPending
            // checked at least that often.
            while (true)
            {
                if (backgroundWorker1.CancellationPending)
                    break;

                try
                {
                    int newSize = tcpVideoClient.GetStream().Read(buffer, 0, bufferSize);
                    
                    // A zero-byte read means the rover closed the video link.
                    if (newSize == 0)
                        break;
                    jpgCaptureBuffer.AddRange(buffer.Take(newSize));
                    ReadJPG();
                }
                catch
                {
                    //Do nothing
                }

            }
        }

        readonly byte[] JPG_HEADER = new byte[] { 0xff, 0xd8 }; //ffd8
        readonly byte[] JPG_FOOTER = new byte[] { 0x4D, 0x4F, 0x5F, 0x56 }; //4D4F5F56

        private int IndexOf(byte[] arrayToSearchThrough, byte[] patternToFind)
        {
            //from https://stackoverflow.com/questions/283456/byte-array-pattern-search

            unsafe
            {
                fixed (byte* arrayPtr = arrayToSearchThrough)
                fixed (byte* patternPtr = patternToFind)
                {
                    int arrayPosition = 0;

                    // Only positions where the whole pattern fits are compared, so the inner loop
                    // never reads past the array end.
                    for (byte* arrayPtrT = arrayPtr; arrayPtrT + patternToFind.Length <= arrayPtr + arrayToSearchThrough.Length; arrayPtrT++)
                    {
                        bool hitFlag = true;

                        byte* arrayPtrI = arrayPtrT;
                        for (byte* patternPtrI = patternPtr; (hitFlag) && (patternPtrI < patternPtr + patternToFind.Length); patternPtrI++)
                        {
                            hitFlag &= (*patternPtrI == *arrayPtrI);
                            arrayPtrI++;
                        }
                        if (hitFlag)
                        {
                            return arrayPosition;
                        }
                        arrayPosition++;
                    }
                    return -1;
                }
            }
        }


        bool startedJPGCapture = false;

        /// <summary>
        /// Filled and drained only on the worker thread by DoWork and ReadJPG, and cleared at the
        /// start of each DoWork run.
        /// </summary>
        volatile List<byte> jpgCaptureBuffer = new List<byte>();
        readonly System.Drawing.ImageConverter bitmapConverter = new ImageConverter();
        /// <summary>
        /// Two-stage scan: first drop everything before the start-of-image marker, then wait for
        /// the device's frame separator. Only one frame is taken per call, and the bytes after the
        /// separator stay for the next one.
        /// </summary>
        private void ReadJPG()
        {
            if (!startedJPGCapture)
            {
                //Search for header
                int pos = IndexOf(jpgCaptureBuffer.ToArray(), JPG_HEADER);

                //If No match was found, Just return, don't even try to continue
                if (pos == -1)
                    return;

                // Trimming here keeps the header at index 0, so the footer search below also
                // measures the frame length. A separator at position 5000 yields a 5000-byte JPEG.
                jpgCaptureBuffer.RemoveRange(0, pos);
                startedJPGCapture = true;
            }


            //Search for foot now
            int footerPos = IndexOf(jpgCaptureBuffer.ToArray(), JPG_FOOTER);
            if (footerPos == -1)
                return;

            byte[] jpg = jpgCaptureBuffer.GetRange(0, footerPos).ToArray();
            try
            {
                if (OnImagecomplete != null)
                    OnImagecomplete((System.Drawing.Bitmap)bitmapConverter.ConvertFrom(jpg));
            }
            catch
            {

            }
            //Clear JPG stuff now
            startedJPGCapture = false;
            // The frame and its separator are removed even if decoding failed, so a bad frame never
            // blocks the next one.
            jpgCaptureBuffer.RemoveRange(0, footerPos + JPG_FOOTER.Length);
        }

        public void StartVideo()
        {
            // Restarting always waits for the previous worker to finish, so two workers never
            // share the capture buffer.
            StopVideo();
            backgroundWorker1.RunWorkerAsync();
        }

        public void StopVideo()
        {
            backgroundWorker1.CancelAsync();

            // Pumps the Windows message loop while waiting, so UI events can run during the wait.
            // Calling this from a non-UI thread still spins until the worker exits.
            while (backgroundWorker1.IsBusy)
            {

                Application.DoEvents();
            }
        }

        public void Disconnect()
        {
            // Only requests cancellation and does not wait, so the worker may still be reading
            // when the sockets close below. The resulting exception is swallowed there.
            backgroundWorker1.CancelAsync();
            speedChanger.Stop();
            tcpClient.Close();
            tcpVideoClient.Close();
            isConnected = false;
            // Clears the reentrancy guard so the next timer tick after a reconnect is not skipped.
            isInChangingInProcess = false;

            if (OnConnectionStatusChanged != null)
                OnConnectionStatusChanged(false);
        }

        /// <summary>
        /// The address and port of the rover that Connect opens its links to
        /// </summary>
        public string Address = "192.168.0.60";
        public int Port = 80;

        /// <summary>
        /// Connects to the Brokstone Rover at Address:Port
        /// </summary>
        public void Connect()
        {
            try
            {
                // Any earlier session is torn down first, so Connect can be called repeatedly.
                Disconnect();

                byte[] buffer;
                List<byte> buffer2 = new List<byte>();

                tcpClient = new System.Net.Sockets.TcpClient(Address, Port);
                tcpClient.ReceiveTimeout = 1000;
                StringBuilder sb = new StringBuilder("GET /begin.xml?rnd=5400 HTTP/1.1");
                sb.AppendLine();
                sb.AppendLine("Host: 192.168.0.60");
                sb.AppendLine("Connection: keep-alive");
                sb.AppendLine("Accept: */*");
                sb.AppendLine("User-Agent: Mozilla/5.0 (Windows NT 6.2; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/28.0.1500.71 Safari/537.36");
                sb.AppendLine("Referer: http://192.168.0.60/index.html");
                sb.AppendLine("Accept-Encoding: gzip,deflate,sdch");
                sb.AppendLine("Accept-Language: en-US,en;q=0.8");
                
                sb.AppendLine();
                var toSend = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
                tcpClient.GetStream().Write(toSend, 0, toSend.Length);
                // This loop blocks until the reply text read so far contains statusCode=100. A
                // receive timeout or a closed link throws into the catch below, which disconnects.
                string reply = string.Empty;
                do
                {
                    buffer = new byte[2048];
                    int read = tcpClient.GetStream().Read(buffer, 0, 2048);
                    if (read == 0)
                        throw new Exception("Failure reading the begin.xml reply");
                    reply += System.Text.Encoding.ASCII.GetString(buffer, 0, read);
                } while (!reply.Contains("statusCode=100"));

                //Close the connection.
                tcpClient.Close();
                tcpClient = new System.Net.Sockets.TcpClient(Address, Port);
                tcpClient.ReceiveTimeout = 500;
                tcpClient.SendTimeout = 500;

                //*** Trivia 1
                buffer = GenerateByteArray(23);
                tcpClient.GetStream().Write(buffer, 0, buffer.Length);

                //***** Clean the inBuff
                System.Threading.Thread.Sleep(50);
                if (tcpClient.Available > 0)
                    tcpClient.GetStream().Read(new byte[2048],0,2048);

                //Trivia 2
                buffer = GenerateByteArray(49);
                buffer[4] = 2;
                buffer[15] = 26;
                
                //Set strings to AC13

                buffer[23] = 0x41;
                buffer[24] = 0x43;
                buffer[25] = 0x31;
                buffer[26] = 0x33;

                buffer[36] = 0x41;
                buffer[37] = 0x43;
                buffer[38] = 0x31;
                buffer[39] = 0x33;
                
                tcpClient.GetStream().Write(buffer, 0, buffer.Length);
                //***** Clean the inBuff
                System.Threading.Thread.Sleep(50);
                if (tcpClient.Available > 0)
                    tcpClient.GetStream().Read(new byte[2048], 0, 2048);

                //Trivia 3
                buffer = GenerateByteArray(24);
                buffer[4] = 4;
                buffer[15] = 1;
                buffer[19] = 1;
                buffer[23] = 2;
                tcpClient.GetStream().Write(buffer, 0, buffer.Length);
                

                //Read 29 bytes to retrieve values for IP address
                while (true)
                {
                    int rx = tcpClient.GetStream().ReadByte();
                    if (rx == -1)
                        throw new Exception("Failure setting connection settings");

                    buffer2.Add((byte)rx);

                    if (buffer2.Count >= 29)
                        break;
                }


                tcpVideoClient = new System.Net.Sockets.TcpClient(Address, Port);
                buffer = GenerateByteArray(27);
                buffer[3] = 0x56;
                buffer[15] = 4;
                buffer[19] = 4;
                // The video link is opened with the four bytes at offsets 25 to 28 of the 29-byte
                // reply to the third packet, the same bytes logged below as the local IP.
                buffer[23] = buffer2[25];
                buffer[24] = buffer2[26];
                buffer[25] = buffer2[27];
                buffer[26] = buffer2[28];

                _talberel.Log(false, "Brookstone Rover connected to Local IP {0}.{1}.{2}.{3}", buffer2[25], buffer2[26], buffer2[27], buffer2[28]);
                

                tcpVideoClient.GetStream().Write(buffer, 0, buffer.Length);

                
                // Video must already be running before the auto video mode packet below, so the
                // first frames are captured.
                StartVideo();

                
                //Final (Auto video mode)
                buffer = GenerateByteArray(24);
                buffer[4] = 8;
                buffer[15] = 1;
                buffer[19] = 1;
                buffer[23] = 2;
                tcpClient.GetStream().Write(buffer, 0, buffer.Length);
                //***** Clean the inBuff
                System.Threading.Thread.Sleep(50);
                if (tcpClient.Available > 0)
                    tcpClient.GetStream().Read(new byte[2048], 0, 2048);

                buffer = GenerateByteArray(27);
                //FRAME -- RESULT
                buffer[4] = 7;
                buffer[15] = 4;
                buffer[19] = 1;
                buffer[23] = 60;
                tcpClient.GetStream().Write(buffer, 0, buffer.Length);
                System.Threading.Thread.Sleep(50);

                //***** Clean the inBuff
                if (tcpClient.Available > 0)
                    tcpClient.GetStream().Read(new byte[2048], 0, 2048);

                // Set only after the whole handshake succeeds. Any exception above leaves the
                // rover disconnected.
                isConnected = true;

                //Tell speed to slow down
                RightStop();
                LeftStop();

                //Start the timer
                speedChanger.Start();

                if (OnConnectionStatusChanged != null)
                    OnConnectionStatusChanged(true);
            }
            catch (Exception ex)
            {
                _talberel.Log(false, "Brookstone Rover Rover connection attempt failed due to: {0}", ex);
                Disconnect();
            }
        }



        /// <summary>
        /// These hold the current command per track. The drive methods swap in new arrays and the
        /// timer resends them every 50 ms, so the last call wins.
        /// </summary>
        volatile byte[] dataLeft;
        volatile byte[] dataRight;
        volatile bool isInChangingInProcess;

        byte leftSpeed = 0;
        /// <summary>
        /// Gets the current right motor speed (0-100)
        /// </summary>
        public byte RightSpeed
        {
            get { return rightSpeed; }
            set { rightSpeed = value; }
        }

        byte rightSpeed = 0;
        /// <summary>
        /// Gets the current left motor speed (0-100)
        /// </summary>
        public byte LeftSpeed
        {
            get { return leftSpeed; }
            set { leftSpeed = value;  }
        }

        /// <summary>
        /// Runs on a thread-pool thread every 50 ms. If the previous tick is still sending, this
        /// tick is skipped, not queued.
        /// </summary>
        private void AdjustSpeed(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (isInChangingInProcess)
                return;

            isInChangingInProcess = true;

            try
            {
                // Offset 24 is overwritten from the speed field each tick, so setting LeftSpeed or
                // RightSpeed alone changes speed without changing direction.
                dataLeft[24] = leftSpeed;
                tcpClient.GetStream().Write(dataLeft, 0, dataLeft.Length);
                if (tcpClient.Available > 0)
                    tcpClient.GetStream().Read(new byte[2048], 0, 2048);


                dataRight[24] = rightSpeed;
                tcpClient.GetStream().Write(dataRight, 0, dataRight.Length);
                if (tcpClient.Available > 0)
                    tcpClient.GetStream().Read(new byte[2048], 0, 2048);
            }
            catch
            {
                // Any send failure, including a tick before Connect, drops the whole connection.
                Disconnect();
                
            }
            finally
            {
                isInChangingInProcess = false;
            }
        }



        /// <summary>
        /// Stops the Right Wheel motor
        /// </summary>
        public void RightStop()
        {
            rightSpeed = 0;
            var dataLeft = GenerateByteArray(25);
            dataLeft[4] = 0xFA;
            dataLeft[15] = 2;
            dataLeft[19] = 1;
            // The right track uses direction codes 1 and 2 at offset 23; the left uses 4 and 5.
            // Stop reuses the forward code with speed 0.
            dataLeft[23] = 1;

            // Speeds are sent as raw bytes, so nothing limits them to the documented 0-100 range.
            dataLeft[24] = (byte)0;
            dataRight = dataLeft;
        }
        /// <summary>
        /// Moves the Right Wheel motor forward with the specified speed
        /// </summary>
        /// <param name="speed">The speed value this method will use (0-100)</param>
        public void RightForward(byte speed)
        {
            rightSpeed = speed;
            var dataLeft = GenerateByteArray(25);
            dataLeft[4] = 0xFA;
            dataLeft[15] = 2;
            dataLeft[19] = 1;
            dataLeft[23] = 1;//forward

            dataLeft[24] = speed;
            dataRight = dataLeft;
        }

        /// <summary>
        /// Moves the Right Wheel motor backward with the specified speed
        /// </summary>
        /// <param name="speed">The speed value this method will use (0-100)</param>
        public void RightReverse(byte speed)
        {
            rightSpeed = speed;
            var dataLeft = GenerateByteArray(25);
            dataLeft[4] = 0xFA;
            dataLeft[15] = 2;
            dataLeft[19] = 1;
            dataLeft[23] = 2;//Backward

            dataLeft[24] = speed;
            dataRight = dataLeft;
        }

        /// <summary>
        /// Stops the Left Wheel motor
        /// </summary>
        public void LeftStop()
        {
            leftSpeed = 0;
            var dataLeft = GenerateByteArray(25);
            dataLeft[4] = 0xFA;
            dataLeft[15] = 2;
            dataLeft[19] = 1;
            dataLeft[23] = 4;

            dataLeft[24] = (byte)0;
            this.dataLeft = dataLeft;
        }
        /// <summary>
        /// Moves the Left Wheel motor forward with the specified speed
        /// </summary>
        /// <param name="speed">The speed value this method will use (0-100)</param>
        public void LeftForward(byte speed)
        {
            leftSpeed = speed;
            var dataLeft = GenerateByteArray(25);
            dataLeft[4] = 0xFA;
            dataLeft[15] = 2;
            dataLeft[19] = 1;
            dataLeft[23] = 4;

            dataLeft[24] = speed;
            this.dataLeft = dataLeft;
        }

        /// <summary>
        /// Moves the Left Wheel motor backward with the specified speed
        /// </summary>
        /// <param name="speed">The speed value this method will use (0-100)</param>
        public void LeftReverse(byte speed)
        {
            leftSpeed = speed;
            var dataLeft = GenerateByteArray(25);
            dataLeft[4] = 0xFA;
            dataLeft[15] = 2;
            dataLeft[19] = 1;
            dataLeft[23] = 5;

            dataLeft[24] = speed;
            this.dataLeft = dataLeft;
        }


        /// <summary>
        /// Toggles night capabilities on the Brookstone Rover
        /// </summary>
        /// <param name="value"></param>
        public void Infrared(bool value)
        {
            var send = GenerateByteArray(24);
            if (value)
            {
                send[4] = 14;
                send[15] = 1;
                send[19] = 1;
                send[23] = 94;
            }
            else
            {
                send[4] = 14;
                send[15] = 1;
                send[19] = 1;
                send[23] = 95;
            }
            // This packet is sent immediately on the command link instead of being resent by the
            // timer. It throws if called before Connect.
            tcpClient.GetStream().Write(send, 0, send.Length);
        }
    }
}
