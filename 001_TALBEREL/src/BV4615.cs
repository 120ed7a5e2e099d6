using System.Linq;

namespace TALBEREL
{
    /// <summary>
    /// Provides access to the BV4615 module
    /// </summary>
    public class BV4615
    {
        private TALBEREL _talberel { get; set; }
        /// <summary>
        /// The 7-bit address for the device on the bus
        /// </summary>
        public byte Address7Bit = 0x12;
        
        protected internal BV4615(TALBEREL talberel)
        {
            _talberel = talberel;
        }

        /// <summary>
        /// Retrieves the module's firmware version
        /// </summary>
        /// <returns>A string representation of the module's firmware</returns>
        public string GetFirmware()
        {
            // This fixed byte sequence has to be written before the two-byte version reply is read
            // back.
            _talberel.I2C.Write(Address7Bit, new byte[] { (byte)39, (byte)27, (byte)91, (byte)63, (byte)51, (byte)48, (byte)98 });
            byte[] results = _talberel.I2C.Read(I2C.ReadArgsEnum.Auto, Address7Bit, 2);

            // The two bytes map to major and minor, so bytes 2 and 5 give "2.5".
            return string.Format("{0}.{1}", results[0], results[1]);
        }

        /// <summary>
        /// Retrieves data from the module's status IC
        /// </summary>
        /// <returns>An object with properties representing the status codes</returns>
        public Classes.BV4615Response GetData()
        {
            byte[] results = _talberel.I2C.Read(I2C.ReadArgsEnum.Auto, Address7Bit, 2);

            // Busy means bit 7 of the first byte is clear while bit 0 is set.
            bool busy = (!(Functions.IsBitSet(results[0], 7)) && Functions.IsBitSet(results[0], 0));

            return new Classes.BV4615Response(false,
                busy,
                results[0],
                results[1]);
        }
    }
}
