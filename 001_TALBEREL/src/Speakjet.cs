/*
 * Builds byte frames for a serial speech chip and sends each one through the owning object's Uart
 * at a fixed 9600 baud on a caller-chosen digital port. Control frames are ASCII text that opens
 * with "\0", writes register numbers and values as decimal digits separated by "J" and "N", and in
 * most cases ends with "X". SpeakString turns free text into chip codes: it splits the text into
 * words, looks each word up in the TextToEng resource to get phoneme names, and maps each name to
 * a byte through ByteForPhoneme and the Phonemes table.
 */
using TALBEREL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TALBEREL
{
    public class Speakjet
    {
        /// <summary>
        /// Owner whose Uart carries every frame this class builds.
        /// </summary>
        private TALBEREL talberel;

        /// <summary>
        /// Every send uses this rate, so the device must be set to 9600 baud.
        /// </summary>
        public readonly Uart.BAUD_RATE_ENUM Baud = Uart.BAUD_RATE_ENUM.Baud_9600;

        /// <summary>
        /// SetEnvelope casts this enum to a byte, so the declared order sets the values sent: Saw
        /// 0, Sine 1, Triangle 2, Square 3.
        /// </summary>
        public enum EnvelopeType
        {
            Saw,
            Sine,
            Triangle,
            Square
        }

        /// <summary>
        /// PlayNote adds the zero-based position (Osc1 is 0, Osc5 is 4) to its register bases, so
        /// reordering these members changes which registers are written.
        /// </summary>
        public enum OscillatorEnum
        {
            Osc1,
            Osc2,
            Osc3,
            Osc4,
            Osc5
        }

        internal Speakjet(TALBEREL talberel)
        {
            this.talberel = talberel;
        }

        /// <summary>
        /// Passes the codes through unchanged; SpeakString's output goes out through this method.
        /// </summary>
        public void SpeakCode(Digital.DigitalPortEnum port, byte[] codes)
        {
            talberel.Uart.SendSerial(port, Baud, codes);
        }

        public void Reset(Digital.DigitalPortEnum port)
        {
            // The same "\0" and "X" bytes that frame the other commands, with no register write
            // between them.
            byte[] toSend = new byte[] { 92, 48, 88 };

            talberel.Uart.SendSerial(port, Baud, toSend);
        }

        public void SetDistortion(Digital.DigitalPortEnum port, int distortion)
        {
            List<byte> toSend = new List<byte>();

            toSend.Add(92);
            toSend.Add(48);
            toSend.Add(54);
            toSend.Add(74);
            // Numbers go out as text, so SetDistortion(port, 20) sends "\06J20N"; a negative value
            // carries its '-' sign into the frame.
            toSend.AddRange(Encoding.ASCII.GetBytes(distortion.ToString()));
            toSend.Add(78);

            talberel.Uart.SendSerial(port, Baud, toSend.ToArray());
        }

        public void SetVolume(Digital.DigitalPortEnum port, int volume)
        {
            List<byte> toSend = new List<byte>();

            toSend.Add(92);
            toSend.Add(48);
            toSend.Add(55);
            toSend.Add(74);
            // For example, a volume of 96 makes the frame "\07J96N".
            toSend.AddRange(Encoding.ASCII.GetBytes(volume.ToString()));
            toSend.Add(78);

            talberel.Uart.SendSerial(port, Baud, toSend.ToArray());
        }

        public void SetEnvelope(Digital.DigitalPortEnum port, EnvelopeType envelopeType, int frequency, bool envelopeOneTwoThree, bool envelopeFourFive)
        {
            // The two flags add 64 and 128 on top of the shape value, so Triangle with both flags
            // set gives 2 + 64 + 128 = 194.
            byte bitCommand = (byte)envelopeType;

            if (envelopeOneTwoThree)
                bitCommand += 64;

            if (envelopeFourFive)
                bitCommand += 128;

            List<byte> toSend = new List<byte>();

            toSend.Add(92); //  \
            toSend.Add(48); //  0
            toSend.Add(48); //  0
            toSend.Add(74); //  J
            toSend.AddRange(Encoding.ASCII.GetBytes(frequency.ToString()));
            toSend.Add(78); // N
            toSend.Add(56); // 8
            toSend.Add(74); // J
            // A frequency of 300 with the 194 example gives "\00J300N8J194NX".
            toSend.AddRange(Encoding.ASCII.GetBytes(bitCommand.ToString()));
            toSend.Add(78);
            toSend.Add(88); // X

            talberel.Uart.SendSerial(port, Baud, toSend.ToArray());
        }

        public void PlayNote(Digital.DigitalPortEnum port, OscillatorEnum oscillator, int frequency, int volume)
        {
            // The register numbers go out as decimal text, like the other frames: Osc1 gives "1"
            // and "11", Osc5 gives "5" and "15".
            byte commandOne = (byte)(1 + (byte)oscillator);
            byte commandTwo = (byte)(11 + (byte)oscillator);

            List<byte> toSend = new List<byte>();

            toSend.Add(92); //  \
            toSend.Add(48); //  0
            toSend.AddRange(Encoding.ASCII.GetBytes(commandOne.ToString()));
            toSend.Add(74); //  J
            toSend.AddRange(Encoding.ASCII.GetBytes(frequency.ToString()));
            toSend.Add(78); // N
            toSend.AddRange(Encoding.ASCII.GetBytes(commandTwo.ToString()));
            toSend.Add(74); // J
            toSend.AddRange(Encoding.ASCII.GetBytes(volume.ToString()));
            toSend.Add(78);
            toSend.Add(88); // X

            talberel.Uart.SendSerial(port, Baud, toSend.ToArray());
        }

        public void SpeakString(Digital.DigitalPortEnum port, string inputStr)
        {
            List<byte> words = new List<byte>();

            // Splitting on '.', ',', ' ' and '!' with empty entries dropped means runs of
            // punctuation never make empty words; an empty string sends an empty array.
            foreach (string sentance in inputStr.Split(new char[] { '.', ',', ' ', '!' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] phonemesArray = PhonemesForWord(sentance);
                foreach (string phoneme in phonemesArray)
                {
                    byte b = ByteForPhoneme(phoneme);
                    // ByteForPhoneme returns 255 for names it cannot map, and those are dropped
                    // here.
                    if (b != 255) words.Add(b);
                }
                //Code for silence...
                words.Add(0x01);
            }

            SpeakCode(port, words.ToArray());
        }

        private string[] PhonemesForWord(string inputStr)
        {
            // Lower-casing here together with OrdinalIgnoreCase below makes lookups case-blind.
            inputStr = inputStr.ToLower().Trim();
            List<string> outList = new List<string>();
            //Dealing with numbers...
            if (inputStr.Contains("@"))
            {
                // A token holding "@" skips the dictionary and passes through whole;
                // ByteForPhoneme then removes the "@" and reads the rest as a byte, so "@20"
                // becomes code 20.
                outList.Add(inputStr);
            }
            else
            {
                //Dealing with words...
                string[] lines = System.Text.RegularExpressions.Regex.Split(Resources.TextToEng, "(\r|\n|\r\n|\n\r)", System.Text.RegularExpressions.RegexOptions.Singleline);
                foreach (string line in lines)
                {
                    // Requiring "=" or "(" right after the word keeps "cat" from matching a
                    // "cats=" entry; every matching line adds its phonemes, so repeated entries
                    // are concatenated.
                    if (line.Trim().StartsWith(inputStr + "=", StringComparison.OrdinalIgnoreCase) || line.Trim().StartsWith(inputStr + "(", StringComparison.OrdinalIgnoreCase))
                    {
                        if (line.Contains("="))
                        {
                            // Only the text after the first '=' is kept and split on spaces into
                            // phoneme names.
                            string strVersionInts = line.Substring(line.IndexOf('=') + 1);
                            foreach (string phoneme in strVersionInts.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                outList.Add(phoneme);
                            }
                        }
                    }
                }

            }

            return outList.ToArray();
        }
        private byte ByteForPhoneme(string phoneme)
        {
            phoneme = phoneme.Trim().ToUpper();
            string val = phoneme.Replace("@", string.Empty);
            byte bat = 0;
            // Numeric tokens from 0 to 255 are returned as-is; "255" therefore gets dropped by
            // SpeakString, and values above 255 fail the parse and fall through.
            if (byte.TryParse(val, out bat))
            {
                return bat;
            }

            // Vowel names have fixed codes below 128 and are checked before the table, so "UH"
            // gives 30 while "UH1" comes from the table.
            if (phoneme == "AA") return 0;
            if (phoneme == "AE") return 1;
            if (phoneme == "AH") return 2;
            if (phoneme == "AO") return 3;
            if (phoneme == "AW") return 4;
            if (phoneme == "AX") return 5;
            if (phoneme == "AY") return 6;
            if (phoneme == "EH") return 7;
            if (phoneme == "EY") return 8;
            if (phoneme == "IH") return 14;
            if (phoneme == "IX") return 15;
            if (phoneme == "IY") return 18;
            if (phoneme == "OW") return 23;
            if (phoneme == "OY") return 26;
            if (phoneme == "UH") return 30;
            if (phoneme == "UW") return 31;

            // Table names take 128 plus their position: "BB1" is 128, "CH" is 131, and the 90th
            // entry "ZH" is 217, so the byte cannot overflow.
            byte bcount = 128;
            foreach (string phon in Phonemes)
            {
                if (phoneme == phon) return bcount;
                bcount++;
            }
            return 255;

        }

        /// <summary>
        /// Codes come from position alone, so inserting, removing or reordering an entry shifts the
        /// code of every name after it.
        /// </summary>
        private readonly string[] Phonemes = new string[] {
            "BB1",
            "BB2",
            "BBC",
            "CH",
            "DD1",
            "DD2",
            "DH1",
            "DH2",
            "DHC",
            "DT",
            "FF",
            "GG1",
            "GG2",
            "GG3",
            "GGR",
            "H",
            "HH1",
            "HH2",
            "HHC",
            "IU",
            "IU1",
            "J",
            "JH",
            "JH1",
            "JH1F",
            "JH2",
            "JH2F",
            "KK1",
            "KK2",
            "KK3",
            "KKC",
            "L",
            "L1",
            "LE",
            "M",
            "MP",
            "N",
            "NG",
            "NN1",
            "NN2",
            "NNC",
            "NNR",
            "NU",
            "P",
            "PA",
            "PA1",
            "PA2",
            "PA3",
            "PA4",
            "PA5",
            "PA0",
            "PAUS",
            "PY",
            "PY1",
            "PY2",
            "R1",
            "R2",
            "R2C",
            "R3",
            "RX1",
            "RX2",
            "S",
            "S1",
            "SH",
            "T",
            "TH",
            "TR",
            "TS",
            "TT1",
            "TT2",
            "TTC",
            "U",
            "UH1",
            "UH2",
            "UH3",
            "V",
            "VE",
            "VF",
            "W",
            "WH",
            "WH1",
            "Y",
            "Y1",
            "Y2",
            "YY1",
            "YY2",
            "YY3",
            "YYC",
            "Z",
            "ZH"
        };

    }
}
