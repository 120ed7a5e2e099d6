namespace TALBEREL
{
    /// <summary>
    /// Serial output on a digital port of the controller
    /// </summary>
    public class Uart
    {
        public enum BAUD_RATE_ENUM { Baud_4800, Baud_9600, Baud_19200, Baud_38400, Baud_57600, Baud_115200 }

        private TALBEREL talberel;

        protected internal Uart(TALBEREL talberel)
        {
            this.talberel = talberel;
        }

        public void SendSerial(Digital.DigitalPortEnum port, BAUD_RATE_ENUM baudRate, byte[] data)
        {
            byte[] arguments = new byte[data.Length + 2];
            arguments[0] = (byte)baudRate;
            arguments[1] = (byte)data.Length;
            data.CopyTo(arguments, 2);
            talberel.SendPortCommand(0, TALBEREL.CommandEnum.SendSerial, (int)port, arguments);
        }
    }

    public class Servo
    {
        public enum ServoPortEnum { D0, D1, D2, D3, D4, D5, D6, D7, D8, D9, D10, D11, D12, D13, D14, D15, D16, D17, D18, D19 }

        private TALBEREL talberel;

        protected internal Servo(TALBEREL talberel)
        {
            this.talberel = talberel;
        }

        public void SetServoPosition(ServoPortEnum port, int position)
        {
            talberel.SendPortCommand(0, TALBEREL.CommandEnum.SetServoPosition, (int)port, (byte)position);
        }

        public void SetServoSpeed(ServoPortEnum port, int speed)
        {
            talberel.SendPortCommand(0, TALBEREL.CommandEnum.SetServoSpeed, (int)port, (byte)speed);
        }

        public void ReleaseAllServos()
        {
            talberel.SendCommand(0, TALBEREL.CommandEnum.ReleaseAllServos);
        }
    }

    public class Digital
    {
        public enum DigitalPortEnum { D0, D1, D2, D3, D4, D5, D6, D7, D8, D9, D10, D11, D12, D13, D14, D15, D16, D17, D18, D19 }

        private TALBEREL talberel;

        protected internal Digital(TALBEREL talberel)
        {
            this.talberel = talberel;
        }

        public void SetDigitalPort(DigitalPortEnum port, bool status)
        {
            talberel.SendPortCommand(0, status ? TALBEREL.CommandEnum.SetDigitalHigh : TALBEREL.CommandEnum.SetDigitalLow, (int)port);
        }

        public int GetDigitalPortAsInt(DigitalPortEnum port)
        {
            return talberel.SendPortCommand(1, TALBEREL.CommandEnum.GetDigital, (int)port)[0];
        }
    }

    public class I2C
    {
        private TALBEREL talberel;

        protected internal I2C(TALBEREL talberel)
        {
            this.talberel = talberel;
        }

        public void WriteI2C()
        {
            talberel.SendCommand(0, TALBEREL.CommandEnum.WriteI2C);
        }

        public void ReadI2C()
        {
            talberel.SendCommand(0, TALBEREL.CommandEnum.ReadI2C);
        }

        public void TransmitI2C()
        {
            talberel.SendCommand(0, TALBEREL.CommandEnum.TransmitI2C);
        }

        public void TYPE3_WriteI2C(byte[] data)
        {
            byte[] arguments = new byte[data.Length + 1];
            arguments[0] = (byte)data.Length;
            data.CopyTo(arguments, 1);
            talberel.SendCommand(0, TALBEREL.CommandEnum.Type3WriteI2C, arguments);
        }
    }

    public class PWM
    {
        private TALBEREL talberel;

        protected internal PWM(TALBEREL talberel)
        {
            this.talberel = talberel;
        }

        public void SetPWM(Digital.DigitalPortEnum port, int value)
        {
            talberel.SendPortCommand(0, TALBEREL.CommandEnum.SetPWM, (int)port, (byte)value);
        }
    }

    /// <summary>
    /// The BV4113 motor controller: one command with the direction as its argument
    /// </summary>
    public class BV4113
    {
        private TALBEREL talberel;

        protected internal BV4113(TALBEREL talberel)
        {
            this.talberel = talberel;
        }

        public void Left() { talberel.SendCommand(0, TALBEREL.CommandEnum.SetBV4113, 0); }
        public void Reverse() { talberel.SendCommand(0, TALBEREL.CommandEnum.SetBV4113, 1); }
        public void Right() { talberel.SendCommand(0, TALBEREL.CommandEnum.SetBV4113, 2); }
        public void Forward() { talberel.SendCommand(0, TALBEREL.CommandEnum.SetBV4113, 3); }
        public void Stop() { talberel.SendCommand(0, TALBEREL.CommandEnum.SetBV4113, 4); }
    }

    public class ADC
    {
        public enum ADCPortEnum { ADC0, ADC1, ADC2, ADC3, ADC4, ADC5, ADC6, ADC7 }

        private TALBEREL talberel;

        protected internal ADC(TALBEREL talberel)
        {
            this.talberel = talberel;
        }

        public int GetADCValue(ADCPortEnum port)
        {
            return talberel.SendPortCommand(1, TALBEREL.CommandEnum.GetADC, (int)port)[0];
        }
    }

    /// <summary>
    /// The HC-SR04 ultrasonic ranger on a trigger and an echo port
    /// </summary>
    public class HC_SR04
    {
        private TALBEREL talberel;

        protected internal HC_SR04(TALBEREL talberel)
        {
            this.talberel = talberel;
        }

        public int GetValue(Digital.DigitalPortEnum triggerPort, Digital.DigitalPortEnum echoPort)
        {
            return talberel.SendPortCommand(1, TALBEREL.CommandEnum.GetHC_SR04, (int)triggerPort, (byte)echoPort)[0];
        }
    }

    /// <summary>
    /// Keeps the current direction and drives through the BV4113
    /// </summary>
    public class Movement
    {
        public enum MovementDirectionEnum { Stop, Forward, Right, Reverse, Left }

        private TALBEREL talberel;
        private MovementDirectionEnum currentDirection = MovementDirectionEnum.Stop;

        protected internal Movement(TALBEREL talberel)
        {
            this.talberel = talberel;
        }

        public MovementDirectionEnum GetCurrentDirection { get { return currentDirection; } }

        public void GoForward()
        {
            currentDirection = MovementDirectionEnum.Forward;
            talberel.BV4113.Forward();
        }

        public void GoLeft()
        {
            currentDirection = MovementDirectionEnum.Left;
            talberel.BV4113.Left();
        }

        public void GoReverse()
        {
            currentDirection = MovementDirectionEnum.Reverse;
            talberel.BV4113.Reverse();
        }

        public void GoRight()
        {
            currentDirection = MovementDirectionEnum.Right;
            talberel.BV4113.Right();
        }

        public void GoStop()
        {
            currentDirection = MovementDirectionEnum.Stop;
            talberel.BV4113.Stop();
        }
    }
}
