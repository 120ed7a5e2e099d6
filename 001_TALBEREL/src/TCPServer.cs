/*
 * Runs a TCP listener on its own thread and hands each accepted connection to a per-client thread,
 * keeping up to 64 clients in a slot array whose index is the client id. Start picks one of two
 * client modes for all later connections. Text mode assembles printable bytes into lines and
 * raises OnCommandReceived for each line. Binary mode reads one command byte at a time, dispatches
 * it to the TALBEREL hardware members and writes back any reply bytes. Both client loops run while
 * the shared _running flag is set; Stop closes the clients and the listener and clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Net.Sockets;
using System.Net;
using System.Threading;
using TALBEREL.Classes;

namespace TALBEREL
{
    public class TCPServer
    {

        public delegate void OnCommandReceivedHandler(string command, NetworkStream clientStream, int id);
        public delegate void OnConnectionHandler(NetworkStream clientStream, int id);
        /// <summary>
        /// OnCommandReceived is raised only in text mode, once per line ended by byte 10, with the
        /// line text, the client's stream for replies and its slot index; OnConnection is raised
        /// once per client before any reading.
        /// </summary>
        public event OnCommandReceivedHandler OnCommandReceived;
        public event OnConnectionHandler OnConnection;

        #region Members
        private TALBEREL _talberel;
        private TcpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Read by every client thread as its loop condition, so clearing it ends those loops after
        /// their current read returns.
        /// </summary>
        private bool _running = false;
        /// <summary>
        /// An empty password turns off the password check in binary mode.
        /// </summary>
        private string _password = string.Empty;

        /// <summary>
        /// Set in Start: true sends new clients to the line-based handler, false to the binary
        /// command handler.
        /// </summary>
        private bool _TCHandleCustomEvent = true;
        /// <summary>
        /// Fixed 64 slots; a slot is reused once it is null or its client is no longer connected,
        /// and its index is the id given to handlers and CloseClientById.
        /// </summary>
        private TcpClient[] clients = new TcpClient[64];
        /// <summary>
        /// Only the value reported by Port until Start replaces it with the requested port.
        /// </summary>
        private int SocketPort = 22;
        #endregion
        #region Constructors

        protected internal TCPServer(TALBEREL talberel)
        {
            this._talberel = talberel;
        }
        #endregion

        #region Properties

        public string TCPPassword
        {
            get { return _password; }
            set { _password = value; }
        }

        public bool IsRunning { get { return _running; } }

        public int Port { get { return SocketPort; } }
        #endregion

        #region Private Methods

        /// <summary>
        /// Starting a running server stops it first, dropping all clients. The listener binds every
        /// local interface, and _running is set only after the accept thread has started.
        /// </summary>
        public void Start(int port, bool handleCustomEvent)
        {
            if (_running)
                this.Stop();

            this.SocketPort = port;
            this._TCHandleCustomEvent = handleCustomEvent;
            this._listener = new TcpListener(IPAddress.Any, this.SocketPort);
            this._thread = new Thread(new ThreadStart(_doStart));
            this._thread.Name = "TCP-Server_" + this._talberel.Name;
            this._thread.Start();
            this._running = true;
            this._talberel.Log(false, "Started on port [{0}] - Events:{1}", port, handleCustomEvent);
        }
        /// <summary>
        /// Clients are closed first, then the listener; stopping the listener makes a pending
        /// AcceptTcpClient throw, which _doStart catches and logs before its method returns.
        /// </summary>
        public void Stop()
        {
            this.DisconnectClients();

            if (_listener != null)
                this._listener.Stop();
            this._listener = null;
            if (this._thread != null)
                this._thread.Abort();
            this._thread = null;

            this._running = false;
            this._talberel.Log(false, "Stopped");
        }

        /// <summary>
        /// Each entry carries the remote address, remote port and slot index, so the index can be
        /// passed to CloseClientById; empty and disconnected slots are skipped.
        /// </summary>
        public TCPServerClient[] GetConnectedClients()
        {
            List<TCPServerClient> Clients = new List<TCPServerClient>();

            for (int i = 0; i < clients.Length; i++)
                if (clients[i] != null && clients[i].Connected)
                    Clients.Add(new TCPServerClient(((IPEndPoint)clients[i].Client.RemoteEndPoint).Address.ToString(), ((IPEndPoint)clients[i].Client.RemoteEndPoint).Port, i));
            return Clients.ToArray();
        }

        /// <summary>
        /// id is a slot index from 0 to 63; a value outside that range throws, and an empty or
        /// disconnected slot is left alone.
        /// </summary>
        public void CloseClientById(int id)
        {
            if (clients[id] != null && clients[id].Connected)
            {
                clients[id].Close();
            }
        }
        /// <summary>
        /// Closing a client makes its handler thread's next read fail, so that thread leaves its
        /// loop and closes the client again.
        /// </summary>
        public void DisconnectClients()
        {
            foreach (var client in clients)
                if (client != null && client.Connected)
                    client.Close();
        }
        /// <summary>
        /// Runs on the accept thread: each pass finds the first free slot, blocks in
        /// AcceptTcpClient, stores the client there and starts a thread for it with a
        /// ClientConnection carrying the slot index.
        /// </summary>
        private void _doStart()
        {
            try
            {
                this._listener.Start();
                while (this._thread.ThreadState == ThreadState.Running)
                {
                    int i;
                    // Stops at the first slot that is empty or holds a disconnected client; when
                    // all 64 are connected, i ends at 64.
                    for (i = 0; i < clients.Length; i++)
                    {
                        if (clients[i] == null || !clients[i].Connected)
                            break;
                    }
                    // When no slot is free nothing is accepted and the loop checks the slots
                    // again.
                    if (i != clients.Length)
                    {
                        clients[i] = this._listener.AcceptTcpClient();
                        this._talberel.Log(false, "{0} has connected", ((IPEndPoint)clients[i].Client.RemoteEndPoint).Address);
                        Thread thread;
                        if (_TCHandleCustomEvent)
                            thread = new Thread(new ParameterizedThreadStart(this._client_Event));
                        else
                            thread = new Thread(new ParameterizedThreadStart(this._client_Protocol));
                        // Each client gets its own thread, so a blocking read on one client does
                        // not hold up the others or the accept loop.
                        thread.Start(new ClientConnection(clients[i], i));
                    }
                }
            }
            catch (Exception EX)
            {
                // Any listener failure, including the one caused by Stop, ends the accept loop
                // here; client threads already running keep going.
                this._talberel.Log(false, "Exception '{0}'", EX.Message);
            }
        }

        /// <summary>
        /// For the bytes "a", "b", 8, " ", "c", 13, 10 the handler receives "a c": the backspace
        /// removes "b" and the carriage return is dropped.
        /// </summary>
        private void _client_Event(object state)
        {
            ClientConnection args = (ClientConnection)state;
            TcpClient t_client = args.Client;
            NetworkStream clientStream = t_client.GetStream();

            if (OnConnection != null)
                OnConnection(clientStream, args.Id);

            StringBuilder line = new StringBuilder();
            int c;
            while (this._running)
            {
                try
                {
                    c = clientStream.ReadByte();

                    // Only 32 to 126 are kept, so carriage returns, tabs and bytes above 126 never
                    // reach the line.
                    if (c >= 32 && c <= 126)
                        line.Append((char)c);

                    if (c == 8) //backspace
                        if (line.Length > 0)
                        {
                            // Writing a space then a backspace back to the client blanks the
                            // removed character on its display and moves back over it.
                            line.Length--;
                            clientStream.WriteByte(32);
                            clientStream.WriteByte(8);
                        }

                    if (c == 10) //accept any line that end with \n
                    {
                        if (OnCommandReceived != null)
                            this.OnCommandReceived(line.ToString(), clientStream, args.Id);
                        // The buffer is cleared after the handler returns, so each line is
                        // delivered once and an empty line arrives as an empty string.
                        line.Length = 0;
                    }
                }
                catch
                {
                    break;
                }
                // ReadByte returns -1 when the client closes its side, which ends the loop; a read
                // error ends it through the catch instead.
                if (c == -1)
                    break;
            }
            t_client.Close();
        }

        /// <summary>
        /// Binary mode: after an optional password, each request is one command byte followed by
        /// argument bytes that depend on the command. Ranged commands carry a port number as an
        /// offset from the range start; for example, 103 sets digital port 3 high and 125 sets port
        /// 5 low. Bytes that match no command are ignored without a reply.
        /// </summary>
        private void _client_Protocol(object state)
        {
            ClientConnection args = (ClientConnection)state;
            // Kept across requests so the exception log can show the last command and argument
            // values.
            int last_command = 0;
            int last_a = 0;
            int last_b = 0;
            int length = 0;

            TcpClient t_client = args.Client;

            NetworkStream clientStream = t_client.GetStream();

            // The password must arrive in the first Read of at most 64 bytes and match exactly
            // after ASCII decoding, so a trailing newline or any extra bytes make it fail.
            if (this.TCPPassword != string.Empty)
            {
                byte[] b = new byte[64];
                try
                {
                    int bytes = clientStream.Read(b, 0, b.Length);
                    string result = Encoding.ASCII.GetString(b, 0, bytes);
                    if (result != this.TCPPassword)
                    {
                        t_client.Close();
                        _talberel.Log(false, "Password failed, disconnecting client.");
                        return;
                    }
                }
                catch
                {
                    // A read error during the password step closes the client without logging.
                    t_client.Close();
                    return;
                }
            }

            while (_running)
            {
                try
                {
                    //Execute readcommand and all operations within
                    List<byte> returnValue = new List<byte>();
                    // -1 here means the client closed the connection; it matches no command and
                    // ends the loop below.
                    last_command = clientStream.ReadByte();

                    if (last_command == 'U')
                    {
                        // The required firmware value times ten goes back as a single byte.
                        returnValue.Add((byte)(TALBEREL.REQUIRED_FIRMWARE * 10));
                    }
                    else if (last_command == 1)
                    {
                        _talberel.Servo.ReleaseAllServos();
                    }
                    else if (last_command == 6)
                    {
                        last_a = clientStream.ReadByte();
                        _talberel.SetLEDStatus(Convert.ToBoolean(last_a));
                    }
                    else if (last_command == 7)
                    {
                        _talberel.I2C.WriteI2C();
                    }
                    else if (last_command == 8)
                    {
                        _talberel.I2C.ReadI2C();
                    }
                    else if (last_command == 9)
                    {
                        _talberel.I2C.TransmitI2C();
                    }
                    else if (last_command == 10)
                    {
                        List<byte> data = new List<byte>();
                        // A length byte comes first, then exactly that many data bytes are read
                        // before the I2C call.
                        last_a = clientStream.ReadByte(); //length
                        for (int j = 0; j < last_a; j++)
                            data.Add((byte)clientStream.ReadByte());
                        _talberel.I2C.TYPE3_WriteI2C(data.ToArray());
                    }
                    else if (last_command == 11)
                    {
                        last_a = clientStream.ReadByte();
                        last_b = clientStream.ReadByte();
                        // Reads two bytes a and b; b is also SendCommand's first argument, both
                        // form the payload, and whatever bytes SendCommand returns become the
                        // reply.
                        returnValue.AddRange(this._talberel.SendCommand((byte)last_b, TALBEREL.CommandEnum.SetEncoderMultiple, new byte[] { (byte)last_a, (byte)last_b }));
                    }
                    else if (last_command == 12)
                    {
                        last_a = clientStream.ReadByte();
                        // One byte serves both as SendCommand's first argument and as the whole
                        // payload.
                        returnValue.AddRange(this._talberel.SendCommand((byte)last_a, TALBEREL.CommandEnum.GetEncoderMultiple, new byte[] { (byte)last_a }));
                    }
                    else if ((last_command >= 15) && ((last_command <= 34))) //SetPWM
                    {
                        // Commands 15 to 34 map to ports 0 to 19; for example, 17 sets PWM on port
                        // 2 to the next byte's value.
                        last_a = last_command - 15;
                        last_b = clientStream.ReadByte();
                        _talberel.PWM.SetPWM((Digital.DigitalPortEnum)last_a, last_b);
                    }
                    else if ((last_command == 35))
                    {
                        last_a = clientStream.ReadByte();
                        // Argument bytes 0 to 4 select left, reverse, right, forward and stop; any
                        // other value does nothing.
                        if (last_a == 0)
                            _talberel.BV4113.Left();
                        else if (last_a == 1)
                            _talberel.BV4113.Reverse();
                        else if (last_a == 2)
                            _talberel.BV4113.Right();
                        else if (last_a == 3)
                            _talberel.BV4113.Forward();
                        else if (last_a == 4)
                            _talberel.BV4113.Stop();
                    }
                    else if ((last_command >= 40) && (last_command <= 59)) //SetVelocity
                    {
                        // Commands 40 to 59 select servo port 0 to 19, and the next byte is the
                        // speed.
                        last_a = last_command - 40;
                        last_b = clientStream.ReadByte();
                        _talberel.Servo.SetServoSpeed((Servo.ServoPortEnum)last_a, last_b);
                    }
                    else if ((last_command >= 100) && (last_command <= 119)) //High
                    {
                        last_a = last_command - 100;
                        _talberel.Digital.SetDigitalPort((Digital.DigitalPortEnum)last_a, true);
                    }
                    else if ((last_command >= 120) && (last_command <= 139)) //Low
                    {
                        last_a = last_command - 120;
                        _talberel.Digital.SetDigitalPort((Digital.DigitalPortEnum)last_a, false);
                    }
                    else if ((last_command >= 140) && (last_command <= 159)) //Get
                    {
                        last_a = last_command - 140;
                        // One reply byte holds the port's value as returned by
                        // GetDigitalPortAsInt.
                        returnValue.Add((byte)_talberel.Digital.GetDigitalPortAsInt((Digital.DigitalPortEnum)last_a));
                    }
                    else if ((last_command >= 160) && (last_command <= 179))
                    {
                        // Commands 160 to 179 select servo port 0 to 19, and the next byte is the
                        // position.
                        last_a = last_command - 160;
                        last_b = clientStream.ReadByte();
                        _talberel.Servo.SetServoPosition((Servo.ServoPortEnum)last_a, last_b);
                    }
                    else if ((last_command >= 180) && (last_command <= 187)) //Get ADC Value
                    {
                        // Commands 180 to 187 address ADC ports 0 to 7, and the reading goes back
                        // as one byte.
                        last_a = last_command - 180;
                        returnValue.Add((byte)_talberel.ADC.GetADCValue((ADC.ADCPortEnum)last_a));
                    }
                    else if ((last_command >= 190) && (last_command <= 209)) //Send Serial
                    {
                        List<byte> data = new List<byte>();
                        last_a = last_command - 190;
                        // After the command byte come a baud-rate byte, a length byte and then
                        // that many data bytes; the command's offset gives the port.
                        last_b = clientStream.ReadByte();
                        length = clientStream.ReadByte();
                        for (int i = 0; i < length; i++)
                            data.Add((byte)clientStream.ReadByte());

                        _talberel.Uart.SendSerial((Digital.DigitalPortEnum)last_a, (Uart.BAUD_RATE_ENUM)last_b, data.ToArray());
                    }
                    else if ((last_command >= 210) && (last_command <= 229)) //Get HC-SR04 Value
                    {
                        last_a = last_command - 210;
                        // The command's offset gives the first port and the next byte gives the
                        // second; the reading goes back as one byte.
                        last_b = clientStream.ReadByte();
                        returnValue.Add((byte)_talberel.HC_SR04.GetValue((Digital.DigitalPortEnum)last_a, (Digital.DigitalPortEnum)last_b));
                    }
                    // Commands without a reply value send nothing, so the client must know from
                    // the command whether to wait for bytes.
                    if (returnValue.Count > 0)
                        clientStream.Write(returnValue.ToArray(), 0, returnValue.Count);


                }
                catch (Exception EX)
                {
                    // Any exception, from the stream or from a hardware call, is logged with the
                    // last command state and ends this client's loop.
                    this._talberel.Log(false, "Exception '{0}', Information: Last_command:'{1}',Last_a:'{2}',Last_b:'{3}',Length:'{4}'", EX, last_command, last_a, last_b, length);
                    break;
                }

                if (last_command == -1)
                    break;
            }
            t_client.Close();
        }

        #endregion

        /// <summary>
        /// Carries the accepted client and its slot index into the handler thread as the single
        /// thread-start argument.
        /// </summary>
        internal sealed class ClientConnection
        {
            public TcpClient Client;
            public int Id;

            public ClientConnection(TcpClient client, int id)
            {
                this.Client = client;
                this.Id = id;
            }
        }
    }
}
