/*
 * Tests TALBEREL's link to a controller board. Each test instance starts a StandIn that runs
 * Controller.exe on a free port, with settings for firmware, ADC values and distance. Each test
 * calls TALBEREL's APIs and then waits with board.Expect for the lines the board prints. Expect
 * drops every line up to the one it matches, so a test's expectations must follow the order the
 * board prints them in. Dispose disconnects the client before it kills the board process.
 */
using System;
using Xunit;
using TALBEREL;
using Talberel = TALBEREL.TALBEREL;

namespace Tests
{
    public class ControllerTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the port is already chosen when
        /// the board is started with it.
        /// </summary>
        private readonly int port = StandIn.FreePort();
        private readonly StandIn board;
        private readonly Talberel talberel = new Talberel();

        public ControllerTests()
        {
            // The only non-zero ADC value is the fourth, 200, which ReadsInputs expects from ADC3;
            // 42 is what the HC_SR04 read must return.
            board = new StandIn("Controller.exe", port + " firmware=1.8 adc=0,0,0,200 distance=42");
        }

        public void Dispose()
        {
            // Also runs for tests that never connected, so these tests rely on Disconnect
            // accepting an unconnected instance.
            talberel.Disconnect();
            board.Dispose();
        }

        private void Connect()
        {
            talberel.Connect("127.0.0.1", port);
            Assert.True(talberel.IsConnected);
            // Taking the firmware line here makes later Expect calls start searching after the
            // handshake.
            board.Expect("firmware 1.8");
        }

        [Fact]
        public void ConnectsAndDisconnects()
        {
            Connect();
            talberel.Disconnect();
            Assert.False(talberel.IsConnected);
            board.Expect("client gone");
        }

        [Fact]
        public void RefusesOldFirmwareAndMissingController()
        {
            // A second board that reports firmware 1.0 must be refused: Connect returns without
            // throwing, IsConnected stays false, and the board sees the socket closed.
            int oldPort = StandIn.FreePort();
            using (var old = new StandIn("Controller.exe", oldPort + " firmware=1.0"))
            {
                talberel.Connect("127.0.0.1", oldPort);
                Assert.False(talberel.IsConnected);
                old.Expect("client gone");
            }
            // Nothing listens on a fresh free port, so this connect fails and again leaves the
            // instance unconnected.
            talberel.Connect("127.0.0.1", StandIn.FreePort());
            Assert.False(talberel.IsConnected);
        }

        [Fact]
        public void UnconnectedCommandGivesZeroedReply()
        {
            // With no connection, SendCommand returns a zeroed array of the requested length (3
            // here) and an ADC read returns 0.
            Assert.Equal(new byte[3], talberel.SendCommand(3, Talberel.CommandEnum.GetEncoderMultiple, 3));
            Assert.Equal(0, talberel.ADC.GetADCValue(ADC.ADCPortEnum.ADC3));
        }

        [Fact]
        public void DrivesOutputs()
        {
            Connect();
            talberel.Digital.SetDigitalPort(Digital.DigitalPortEnum.D2, true);
            board.Expect("digital D2 high");
            talberel.Digital.SetDigitalPort(Digital.DigitalPortEnum.D19, false);
            board.Expect("digital D19 low");
            talberel.PWM.SetPWM(Digital.DigitalPortEnum.D4, 50);
            board.Expect("PWM D4 50");
            talberel.Servo.SetServoPosition(Servo.ServoPortEnum.D3, 90);
            board.Expect("servo D3 position 90");
            talberel.Servo.SetServoSpeed(Servo.ServoPortEnum.D19, 5);
            board.Expect("servo D19 speed 5");
            talberel.Servo.ReleaseAllServos();
            board.Expect("release all servos");
            talberel.SetLEDStatus(true);
            board.Expect("LED on");
            // All three I2C calls go out before any Expect, so their three lines are matched in
            // the order they were sent.
            talberel.I2C.WriteI2C();
            talberel.I2C.ReadI2C();
            talberel.I2C.TransmitI2C();
            board.Expect("I2C write");
            board.Expect("I2C read");
            board.Expect("I2C transmit");
            // The board prints the bytes as hex joined by dashes: {1, 2, 0xAB} becomes 01-02-AB.
            talberel.I2C.TYPE3_WriteI2C(new byte[] { 1, 2, 0xAB });
            board.Expect("I2C type 3 write 01-02-AB");
            Assert.Equal(new byte[] { 0, 0, 3 }, talberel.SendCommand(3, Talberel.CommandEnum.SetEncoderMultiple, 2, 3));
            // The reply length follows the first argument, 4 here, and the board logs the read.
            Assert.Equal(new byte[] { 0, 0, 3, 0 }, talberel.SendCommand(4, Talberel.CommandEnum.GetEncoderMultiple, 4));
            board.Expect("encoders read 4");
        }

        [Fact]
        public void ReadsInputs()
        {
            Connect();
            Assert.Equal(0, talberel.Digital.GetDigitalPortAsInt(Digital.DigitalPortEnum.D7));
            // Writing D7 high makes the next read of D7 return 1, so reads reflect the state the
            // board holds.
            talberel.Digital.SetDigitalPort(Digital.DigitalPortEnum.D7, true);
            Assert.Equal(1, talberel.Digital.GetDigitalPortAsInt(Digital.DigitalPortEnum.D7));
            Assert.Equal(200, talberel.ADC.GetADCValue(ADC.ADCPortEnum.ADC3));
            Assert.Equal(42, talberel.HC_SR04.GetValue(Digital.DigitalPortEnum.D1, Digital.DigitalPortEnum.D2));
            board.Expect("HC-SR04 D1 echo D2 read 42");
        }

        [Fact]
        public void SendsSerialAndMP3TriggerCommands()
        {
            Connect();
            talberel.Uart.SendSerial(Digital.DigitalPortEnum.D6, Uart.BAUD_RATE_ENUM.Baud_9600, new byte[] { 0x48, 0x69 });
            board.Expect("serial D6 9600 baud 48-69");

            var mp3 = talberel.MP3Trigger;
            // MP3Trigger sends its commands as serial writes on CommunicationPort; with BaudRate
            // not set, the board sees 38400 baud.
            mp3.CommunicationPort = Digital.DigitalPortEnum.D5;
            mp3.PlayTrack(3);
            board.Expect("serial D5 38400 baud 70-03");
            mp3.BaudRate = Uart.BAUD_RATE_ENUM.Baud_115200;
            // After BaudRate changes, the next command goes at 115200, and volume 200 appears as
            // the byte C8.
            mp3.SetVolume(200);
            board.Expect("serial D5 115200 baud 76-C8");
            mp3.Reverse();
            mp3.Forward();
            mp3.StartStop();
            board.Expect("serial D5 115200 baud 52");
            board.Expect("serial D5 115200 baud 46");
            board.Expect("serial D5 115200 baud 4F");
        }
    }
}
