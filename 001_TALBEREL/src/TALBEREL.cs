using System;
using System.Net.Sockets;

namespace TALBEREL
{
	/// <summary>
	/// The connection to the controller, and the part objects that talk to it through SendCommand
	/// </summary>
	public class TALBEREL
	{
		/// <summary>
		/// Connect refuses a controller whose firmware version is below this one
		/// </summary>
		public const double REQUIRED_FIRMWARE = 1.5;

		/// <summary>
		/// The command bytes of the controller protocol. Commands on a port add the port number.
		/// </summary>
		public enum CommandEnum : byte
		{
			ReleaseAllServos = 1,
			SetLEDStatus = 6,
			WriteI2C = 7,
			ReadI2C = 8,
			TransmitI2C = 9,
			Type3WriteI2C = 10,
			SetEncoderMultiple = 11,
			GetEncoderMultiple = 12,
			SetPWM = 15,
			SetBV4113 = 35,
			SetServoSpeed = 40,
			GetFirmwareVersion = (byte)'U',
			SetDigitalHigh = 100,
			SetDigitalLow = 120,
			GetDigital = 140,
			SetServoPosition = 160,
			GetADC = 180,
			SendSerial = 190,
			GetHC_SR04 = 210
		}

		public string Name = "TALBEREL";

		public readonly Uart Uart;
		public readonly Servo Servo;
		public readonly Digital Digital;
		public readonly I2C I2C;
		public readonly PWM PWM;
		public readonly BV4113 BV4113;
		public readonly ADC ADC;
		public readonly HC_SR04 HC_SR04;
		public readonly Movement Movement;
		public readonly BrookstoneRover BrookstoneRover;
		public readonly MP3Trigger MP3Trigger;
		public readonly TCPServer TCPServer;
		public readonly ARDrone.DroneControl ARDroneControl = new ARDrone.DroneControl();

		private TcpClient tcpClient;
		private readonly object sendLock = new object();

		public TALBEREL()
		{
			Uart = new Uart(this);
			Servo = new Servo(this);
			Digital = new Digital(this);
			I2C = new I2C(this);
			PWM = new PWM(this);
			BV4113 = new BV4113(this);
			ADC = new ADC(this);
			HC_SR04 = new HC_SR04(this);
			Movement = new Movement(this);
			BrookstoneRover = new BrookstoneRover(this);
			MP3Trigger = new MP3Trigger(this);
			TCPServer = new TCPServer(this);
		}

		public bool IsConnected { get { return tcpClient != null; } }

		/// <summary>
		/// Connects to the controller and asks its firmware version. A controller below REQUIRED_FIRMWARE is refused.
		/// </summary>
		public void Connect(string hostname, int port)
		{
			Disconnect();
			try
			{
				tcpClient = new TcpClient(hostname, port);
				tcpClient.ReceiveTimeout = 5000;
				tcpClient.SendTimeout = 5000;
			}
			catch (Exception ex)
			{
				Log(false, "Connection to {0}:{1} failed: {2}", hostname, port, ex.Message);
				Disconnect();
				return;
			}

			double firmware = SendCommand(1, CommandEnum.GetFirmwareVersion)[0] / 10.0;
			if (firmware < REQUIRED_FIRMWARE)
			{
				Log(false, "Firmware {0} of {1}:{2} is below the required {3}", firmware, hostname, port, REQUIRED_FIRMWARE);
				Disconnect();
				return;
			}
			Log(false, "Connected to {0}:{1}, firmware {2}", hostname, port, firmware);
		}

		public void Disconnect()
		{
			lock (sendLock)
			{
				if (tcpClient == null)
					return;
				tcpClient.Close();
				tcpClient = null;
			}
			Log(false, "Disconnected");
		}

		/// <summary>
		/// Sends the command byte and its arguments, and returns the reply of expectedReplyBytes bytes.
		/// Not connected, or a failed link, gives a zeroed reply.
		/// </summary>
		public byte[] SendCommand(byte expectedReplyBytes, CommandEnum command, params byte[] arguments)
		{
			byte[] reply = new byte[expectedReplyBytes];
			lock (sendLock)
			{
				if (tcpClient == null)
				{
					Log(false, "Not connected, {0} not sent", command);
					return reply;
				}
				try
				{
					byte[] packet = new byte[arguments.Length + 1];
					packet[0] = (byte)command;
					arguments.CopyTo(packet, 1);
					NetworkStream stream = tcpClient.GetStream();
					stream.Write(packet, 0, packet.Length);
					for (int read = 0; read < reply.Length; )
					{
						int n = stream.Read(reply, read, reply.Length - read);
						if (n <= 0)
							throw new Exception("Connection closed");
						read += n;
					}
					return reply;
				}
				catch (Exception ex)
				{
					Log(false, "Command {0} failed: {1}", command, ex.Message);
					tcpClient.Close();
					tcpClient = null;
					return new byte[expectedReplyBytes];
				}
			}
		}

		internal byte[] SendPortCommand(byte expectedReplyBytes, CommandEnum command, int port, params byte[] arguments)
		{
			return SendCommand(expectedReplyBytes, (CommandEnum)((int)command + port), arguments);
		}

		public void SetLEDStatus(bool status)
		{
			SendCommand(0, CommandEnum.SetLEDStatus, (byte)(status ? 1 : 0));
		}

		public void Log(bool isError, string format, params object[] args)
		{
			Console.WriteLine("{0:HH:mm:ss.fff} [{1}] {2}", DateTime.Now, Name, string.Format(format, args));
		}
	}//end TALBEREL


	/// <summary>
	/// This class controls an MP3 Trigger board connected to a serial port of the controller
	/// </summary>
	public class MP3Trigger
	{
		private TALBEREL talberel = null;
		/// <summary>
		/// Nothing sets this here or in the constructor, so it holds the enum's default value until
		/// the caller assigns a port.
		/// </summary>
		public Digital.DigitalPortEnum CommunicationPort;
		/// <summary>
		/// This is read on every send, so changing BaudRate or CommunicationPort takes effect with
		/// the next command. Until assigned, 38400 is used.
		/// </summary>
		public Uart.BAUD_RATE_ENUM BaudRate = Uart.BAUD_RATE_ENUM.Baud_38400;

		/// <summary>
		/// CONSTRUCTOR - Create an object of type MP3Trigger
		/// </summary>
		/// <param name="talberel">An TALBEREL object connected to your robot</param>
		protected internal MP3Trigger(TALBEREL talberel)
		{
			// Every command goes through this object's Uart, so it must be non-null before any
			// send method runs. There is no null check here.
			this.talberel = talberel;
		}

		/// <summary>
		/// Reverse one track
		/// </summary>
		public void Reverse()
		{
			// Each command is one ASCII letter in a one-byte array. The letter's case is part of
			// the byte sent: uppercase here, while volume and track use lowercase 'v' and 'p'.
			talberel.Uart.SendSerial(CommunicationPort, BaudRate, new byte[1] { (byte)'R' });
		}

		/// <summary>
		/// Forward one track
		/// </summary>
		public void Forward()
		{
			talberel.Uart.SendSerial(CommunicationPort, BaudRate, new byte[1] { (byte)'F' });
		}

		/// <summary>
		/// Set the playback volume ranging from 0(low) to 255(loud)
		/// </summary>
		/// <param name="volume">0(low) to 255(loud)</param>
		public void SetVolume(byte volume)
		{
			// This sends two bytes, the letter and then the raw volume. A byte cannot leave 0 to
			// 255, so no range check is needed.
			talberel.Uart.SendSerial(CommunicationPort, BaudRate, new byte[2] { (byte)'v', volume});
		}

		/// <summary>
		/// Start and pause
		/// </summary>
		public void StartStop()
		{
			talberel.Uart.SendSerial(CommunicationPort, BaudRate, new byte[1] { (byte)'O' });
		}

		/// <summary>
		/// Set the track you desire
		/// </summary>
		/// <param name="trackNumber">0 to 255</param>
		public void PlayTrack(byte trackNumber)
		{
			// The track number follows 'p' as a raw byte, in the same two-byte shape as SetVolume.
			talberel.Uart.SendSerial(CommunicationPort, BaudRate, new byte[2] { (byte)'p', trackNumber });
		}
	}//end MP3Trigger


	/// <summary>
	/// This class represents an object location and is based off of the ScratchTALBEREL protocol. This can be used in combination with some of the TALBEREL.Camera.Track*() commands to obtain the location of a robot.
	/// </summary>
	public class ObjectLocation
	{

		/// <summary>
		/// An enum object that represents the current device in track mode
		/// </summary>
		public enum TrackingTypeEnum
		{
			/// <summary>
			/// There is no known tracking mode specified
			/// </summary>
			Unknown = 0,

			/// <summary>
			/// The robot is currently using Color tracking
			/// </summary>
			Color = 1,

			/// <summary>
			/// The robot is currently using Motion tracking
			/// </summary>
			Motion = 2,

			/// <summary>
			/// The robot is currently using Face tracking
			/// </summary>
			Face = 3,

			/// <summary>
			/// The robot is currently using Glyph tracking
			/// </summary>
			Glyph = 4,

			/// <summary>
			/// The robot is currently using Custom tracking
			/// </summary>
			Custom = 5,

			/// <summary>
			/// The robot is currently using QRCode tracking
			/// </summary>
			QRCode = 6
		}

		/// <summary>
		/// An enum object that represents where a tracked objected is located vertically to the center of the robot's eyes
		/// </summary>
		public enum VerticalLocationEnum
		{

			/// <summary>
			/// There is no known vertical location of the tracked object
			/// </summary>
			Unknown = 0,

			/// <summary>
			/// The current object is being seen high in the image
			/// </summary>
			Top = 1,

			/// <summary>
			/// The current object is being seen in the middle of the image
			/// </summary>
			Middle = 2,

			/// <summary>
			/// The current object is being seen low in the image
			/// </summary>
			Bottom = 3
		}


		/// <summary>
		/// An enum object that represents where a tracked objected is located horizontally to the center of the robot's eyes
		/// </summary>
		public enum HorizontalLocationEnum
		{

			/// <summary>
			/// There is no known horizontal location of the tracked object
			/// </summary>
			Unknown = 0,

			/// <summary>
			/// The object is to the left of the robot
			/// </summary>
			Left = 1,

			/// <summary>
			/// The object is directly in front of the robot
			/// </summary>
			Middle = 2,

			/// <summary>
			/// The object is to the right of the robot
			/// </summary>
			Right = 3
		}

		/// <summary>
		/// An enum object that represents what currently tracking glyph the robot is focused on
		/// </summary>
		public enum GlyphEnum
		{

			/// <summary>
			/// There is no known glyph
			/// </summary>
			Unknown = 0,

			/// <summary>
			/// Glyph 1 is currently being tracked
			/// </summary>
			Glyph_1 = 1,

			/// <summary>
			/// Glyph 2 is currently being tracked
			/// </summary>
			Glyph_2 = 2,

			/// <summary>
			/// Glyph 3 is currently being tracked
			/// </summary>
			Glyph_3 = 3,

			/// <summary>
			/// Glyph 4 is currently being tracked
			/// </summary>
			Glyph_4 = 4
		}



		/// <summary>
		/// What tracking type is currently being worked included in this ObjectLocation data set.
		/// </summary>
		public TrackingTypeEnum TrackingType = TrackingTypeEnum.Unknown;

		/// <summary>
		/// Is the current object location data valid
		/// </summary>
		public bool isFound = false;

		/// <summary>
		/// The text of a scanned QRCode object.
		/// </summary>
		public string QRCodeText = string.Empty;

		/// <summary>
		/// The found Glyph in the last group
		/// </summary>
		public GlyphEnum Glyph = GlyphEnum.Unknown;

		/// <summary>
		/// Where the object resides vertically in the image 
		/// </summary>
		public VerticalLocationEnum verticalLocation = VerticalLocationEnum.Unknown;

		/// <summary>
		/// Where the object resides horizontally in the image 
		/// </summary>
		public HorizontalLocationEnum horizontalLocation = HorizontalLocationEnum.Unknown;

		/// <summary>
		/// The size of the object seen in the image
		/// </summary>
		public System.Drawing.Rectangle Rect = new System.Drawing.Rectangle();


		/// <summary>
		/// Create an object based off of the tracking type passed in
		/// </summary>
		/// <param name="trackingType">[in] the TrackingType you wish to store this information as. This information is used to set LATEST_OBJECT_x properties correctly.</param>
		public ObjectLocation(TrackingTypeEnum trackingType)
		{
			// Only the tracking type is set here. isFound stays false, the locations and Glyph
			// stay Unknown, and Rect stays empty until the caller fills them.
			this.TrackingType = trackingType;
		}


		/// <summary>
		/// Center pixel coordinate of the object in X
		/// </summary>
		public int CenterX { get { return Rect.Left + (Rect.Width / 2); } }

		/// <summary>
		/// Center pixel coordinate of the object in Y
		/// </summary>
		public int CenterY { get { return Rect.Top + (Rect.Height / 2); } }
	}


	/// <summary>
	/// This object represents a randomness creator that will generate a unique number that never equals the last number you picked. Also called Constrained Randomness.
	/// </summary>
	public class RandomUnique
	{
		/// <summary>
		/// The current random number
		/// </summary>
		int randomNumber = -1;

		/// <summary>
		/// The random class created to assist in creating random numbers.
		/// </summary>
		System.Random rand = new System.Random();


		/// <summary>
		/// CONSTRUCTOR - Initialize a new RandomUnique class object.
		/// </summary>
		public RandomUnique()
		{
		}

		/// <summary>
		/// Returns a random number between the lowestVal to highestVal.
		/// </summary>
		/// <param name="lowestVal">[in] An integer that represents the lowest number to choose from.</param>
		/// <param name="highestVal">[in] An integer that represents the highest number to choose from.</param>
		/// <returns>An integer that represents the new random number between lowestVal and highestVal.</returns>
		public int GetRandomNumber(int lowestVal, int highestVal)
		{
			// System.Random.Next treats its upper bound as exclusive, so highestVal + 1 is passed and
			// results run from lowestVal to highestVal. For example, (1, 5) yields 1 to 5. If
			// lowestVal is greater than highestVal, Next throws ArgumentOutOfRangeException, and that
			// also applies through GetRandomUniqueNumber.
			return this.rand.Next(lowestVal, highestVal + 1);
		}

		/// <summary>
		/// Returns a random number between the lowestVal to highestVal that is unique from the last time this function was called or set.
		/// </summary>
		/// <param name="lowestVal">[in] An integer that represents the lowest number to choose from.</param>
		/// <param name="highestVal">[in] An integer that represents the highest number to choose from.</param>
		/// <returns>An integer that represents the new unique random number between lowestVal and highestVal.</returns>
		public int GetRandomUniqueNumber(int lowestVal, int highestVal)
		{

			//If the lowest and highest are the same then let's return the value we passed in
			if (lowestVal == highestVal)
				return lowestVal;

			//Let's loop on this up to 10 times
			for (int i = 0; i < 10; i++)
			{

				//Get a random value between the passed values
				int tempVal = GetRandomNumber(lowestVal, highestVal);

				//If the value isn't the same as the last then return the value
				if (tempVal != randomNumber)
				{
					// The last pick is stored only here. Before the first stored pick it is -1, so
					// a draw of -1 is retried. A value returned by the fallback after ten matching
					// draws is not stored, and the earlier pick stays as the one to avoid.
					this.randomNumber = tempVal;
					return tempVal;
				}
			}

			//If all else fails then return a value
			return GetRandomNumber(lowestVal, highestVal);
		}

	}//end class RandomUnique
}//end namespace
