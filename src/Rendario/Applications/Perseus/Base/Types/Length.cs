/*
 * Stores a length as one value in meters, scaling from any LengthUnit on construction; arithmetic,
 * equality, hashing and text all work on that double. TryParseUnit turns a symbol or unit name
 * into a LengthUnit, which the constructor then scales.
 */
using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// A length, held in meters.
    /// </summary>
    [DataContract]
    public struct Length
    {
        /// <summary>
        /// Meter and Meters, Micrometer and Micrometers name the same unit.
        /// </summary>
        public enum LengthUnit
        {
            Meters,
            Meter = Meters,
            /// <summary>
            /// Values run Meters 0, Millimeters 1, Micrometers 2, Nanometers 3: each alias repeats
            /// its target's value and the next member counts on from it.
            /// </summary>
            Millimeters,
            Micrometers,
            Micrometer = Micrometers,
            Nanometers
        }

        [DataMember]
        private double meters;

        /// <summary>
        /// For example, new Length(250, LengthUnit.Millimeters) stores 250 × 1e-3 = 0.25.
        /// </summary>
        public Length(double value, LengthUnit unit)
        {
            meters = value * MetersPer(unit);
        }

        public double Meters => meters;

        public static Length FromMeters(double meters) => new Length(meters, LengthUnit.Meters);

        public static Length FromMicrometers(double micrometers) => new Length(micrometers, LengthUnit.Micrometers);

        /// <summary>
        /// Reads a unit from its symbol (m, mm, µm, um, nm) or its name.
        /// </summary>
        public static bool TryParseUnit(string text, out LengthUnit unit)
        {
            // Null becomes empty and outer spaces are dropped before the symbol match, which is
            // case-sensitive, so "MM" finds no symbol and falls to the name lookup below.
            switch ((text ?? string.Empty).Trim())
            {
                case "m": unit = LengthUnit.Meters; return true;
                case "mm": unit = LengthUnit.Millimeters; return true;
                case "µm":
                case "um": unit = LengthUnit.Micrometers; return true;
                case "nm": unit = LengthUnit.Nanometers; return true;
            }
            // The fallback ignores case, so "millimeters" or "METER" parse; null or empty text
            // gives false. Enum.TryParse also accepts numbers, and IsDefined rejects one such as
            // "7" that names no member, while "2" still gives Micrometers.
            return Enum.TryParse(text, true, out unit) && Enum.IsDefined(typeof(LengthUnit), unit);
        }

        /// <summary>
        /// Any value without a case, including Meters and an undefined number cast to LengthUnit,
        /// scales by one.
        /// </summary>
        private static double MetersPer(LengthUnit unit)
        {
            switch (unit)
            {
                case LengthUnit.Millimeters: return 1e-3;
                case LengthUnit.Micrometers: return 1e-6;
                case LengthUnit.Nanometers: return 1e-9;
                default: return 1.0;
            }
        }

        public static Length operator +(Length a, Length b) => FromMeters(a.meters + b.meters);

        public static Length operator -(Length a, Length b) => FromMeters(a.meters - b.meters);

        /// <summary>
        /// Only factor-first multiplication is defined: 2 * length compiles, length * 2 does not.
        /// </summary>
        public static Length operator *(double factor, Length a) => FromMeters(a.meters * factor);

        public static Length operator /(Length a, double divisor) => FromMeters(a.meters / divisor);

        public override bool Equals(object obj) => obj is Length other && meters.Equals(other.meters);

        public override int GetHashCode() => meters.GetHashCode();

        public override string ToString() => meters + " m";
    }
}
