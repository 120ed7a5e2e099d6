// Example: drives a controller at the address and port on the command line.
// Usage: Example.exe <address> <port>
using System;
using BANANAANANA;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            var talberel = new TALBEREL.TALBEREL();
            talberel.Connect(args[0], int.Parse(args[1]));
            if (!talberel.IsConnected)
                return 1;

            talberel.Servo.SetServoPosition(TALBEREL.Servo.ServoPortEnum.D0, 90);
            int adc = talberel.ADC.GetADCValue(TALBEREL.ADC.ADCPortEnum.ADC0);
            Console.WriteLine("ADC0: {0}", adc);

            talberel.MP3Trigger.CommunicationPort = TALBEREL.Digital.DigitalPortEnum.D5;
            talberel.MP3Trigger.PlayTrack(3);

            using (var banana = new BananaButt(0))
                Console.WriteLine("BananaButt.poop({0}): {1}", adc, banana.poop(adc));

            talberel.Disconnect();
            return 0;
        }
    }
}
