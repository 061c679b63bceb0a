namespace Maps.Common.Utils
{
    public static class Formatters
    {
        /// <summary>
        /// Formats a file or directory size, as read from Win32 API
        /// </summary>
        /// <param name="size">Size in bytes</param>
        /// <returns>The formatted size, such as "10 GB"</returns>
        public static string FormatByteSize(long size)
        {
            // Picks the largest power of 1024, up to 2^40 (T), that does not exceed size. Zero and
            // negative sizes stay in bytes.
            var unit = 40;
            while (unit > 0)
            {
                if (size >= 1L << unit)
                {
                    break;
                }

                unit -= 10;
            }

            string suffix;
            switch (unit)
            {
                case 40: suffix = "T"; break;
                case 30: suffix = "G"; break;
                case 20: suffix = "M"; break;
                case 10: suffix = "K"; break;
                default: suffix = ""; break;
            }

            var divider = 1L << unit;
            // For example, 1536 gives unit 10, shown as "1.5 KB"; 500 gives "500 B". Values of
            // 1024 T and above stay in T.
            var adjusted = (double)size / divider;

            return string.Format("{0:0.#} {1}B", adjusted, suffix);
        }
    }
}
