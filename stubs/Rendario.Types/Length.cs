// Stand-in for the maker's Rendario.Types assembly: a length whose RawValue is held in meters,
// the default unit.
using System;
using System.Globalization;

namespace Rendario.Types
{
    public class Length
    {
        public Length(double meters)
        {
            RawValue = meters;
        }

        public Length(double value, LinearUnit unit)
        {
            RawValue = value * unit.Factor;
        }

        public static Length Zero => new Length(0);

        public static Length Empty => new Length(0);

        /// <summary>The value in the default unit, meters.</summary>
        public double RawValue { get; set; }

        public LinearUnit DefaultUnit => LinearUnit.Meters;

        public double GetValue(LinearUnit unit) => RawValue / unit.Factor;

        public static Length operator +(Length a, Length b) => new Length(a.RawValue + b.RawValue);

        public static Length operator -(Length a, Length b) => new Length(a.RawValue - b.RawValue);

        public static Length operator -(Length a) => new Length(-a.RawValue);

        public static Length operator /(Length a, double divisor) => new Length(a.RawValue / divisor);

        public static bool operator <(Length a, Length b) => a.RawValue < b.RawValue;

        public static bool operator >(Length a, Length b) => a.RawValue > b.RawValue;

        /// <summary>
        /// The value in the largest of m, mm, µm and nm in which it is at least one, for example
        /// "70 µm" for 7e-5 m.
        /// </summary>
        public string ToString(string format)
        {
            var unit = LinearUnit.Nanometers;
            foreach (var candidate in new[] { LinearUnit.Meters, LinearUnit.Millimeters, LinearUnit.Micrometers })
            {
                if (Math.Abs(RawValue) >= candidate.Factor)
                {
                    unit = candidate;
                    break;
                }
            }
            return GetValue(unit).ToString(format, CultureInfo.CurrentCulture) + " " + unit.Symbol;
        }
    }
}
