namespace TALBEREL
{
    public static class Functions
    {
        /// <summary>
        /// Whether a exceeds b by more than the brightness
        /// </summary>
        public static bool Diff(byte brightness, byte a, byte b)
        {
            return a - b > brightness;
        }
    }
}
