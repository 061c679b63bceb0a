using System;

namespace Maps.Common.Utils
{
    /// <summary>
    /// This class collects some helper functions concering units of length.
    /// </summary>
    public static class UnitsOfLength
    {
        /// <summary>
        /// Calculates the smallest factor in powers of ten needed so that value * factor >= 1
        /// </summary>
        /// <param name="value">Value of which the factor should be calculated.</param>
        /// <returns>Smallest power of ten, so value * factor >= 1</returns>
        public static int FactorTen(double value)
        {
            // Zero and values of one or more return 1; the sign is ignored.
            int factor = 1;
            value = Math.Abs(value);

            // Each pass multiplies by ten, for example 0.0042 takes three passes and gives 1000.
            while (value > 0 && value < 1)
            {
                factor *= 10;
                value = value * 10;
            }

            return factor;
        }

        /// <summary>
        /// Calculates the smallest unit of length factor in powers of 10 need so, that value * factor >= 1
        /// </summary>
        /// <param name="value">Value of which the factor should be calculated.</param>
        /// <returns>Smallest power of ten, so value * factor >= 1;
        /// && factor == (10,100,1000 (which is 10^3),1 000 000 (which is 10^6), 1 000 000 000 (which is 10 ^ 9);</returns>
        public static int FactorUnitsOfLength(double value)
        {
            int factor = FactorTen(value);

            // Rounds up to the next factor that has a unit name, for example 10000 becomes 1000000
            // (µm); a value below 1e-9 leaves the factor above 1e9, with no unit name.
            while (factor > 1 && factor != 10 && factor != 100 && factor != 1000 && factor != 1000000 &&
                   factor < 1000000000)
            {
                factor *= 10;
            }

            return factor;
        }

        /// <summary>
        /// Gets a readable unit of length for a given value.
        /// </summary>
        /// <param name="value">Value of which the readable unit of length should be calculated.</param>
        /// <returns>Readable unit of length.</returns>
        public static string ReadableUnitsOfLength(double value)
        {
            int factor = FactorUnitsOfLength(value);

            // Factor 1 covers every value of one or more, so large values are always shown in
            // metres.
            return factor switch
            {
                1 => "m",
                10 => "dm",
                100 => "cm",
                1000 => "mm",
                1000000 => "µm",
                1000000000 => "nm",
                _ => throw new NotImplementedException($"The factor's value ({factor}) can not be a readable Units of length. Only m, dm, cm, mm, µm and nm have been implemented.")
            };

        }
    }
}
