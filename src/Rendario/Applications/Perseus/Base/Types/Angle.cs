/*
 * Stores an angle as one radian value, converting degrees on construction and back when Degrees is
 * read; equality, hashing and serialization all use that single field.
 */
using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// An angle, held in radians.
    /// </summary>
    [DataContract]
    public struct Angle
    {
        /// <summary>
        /// Degree and Degrees name the same unit.
        /// </summary>
        public enum AngleUnit
        {
            Radians,
            Degrees,
            Degree = Degrees
        }

        [DataMember]
        private double radians;

        public Angle(double value, AngleUnit unit)
        {
            // Degree has the same value as Degrees, so it converts too, and Radians keeps the
            // value as given; for example FromDegrees(90) stores 90 × π / 180 ≈ 1.5708.
            radians = unit == AngleUnit.Degrees ? value * Math.PI / 180.0 : value;
        }

        /// <summary>
        /// Empty is the default struct, zero radians.
        /// </summary>
        public static Angle Empty => new Angle();

        public double Radians => radians;

        public double Degrees => radians * 180.0 / Math.PI;

        public static Angle FromRadians(double radians) => new Angle(radians, AngleUnit.Radians);

        public static Angle FromDegrees(double degrees) => new Angle(degrees, AngleUnit.Degrees);

        public override bool Equals(object obj) => obj is Angle other && radians.Equals(other.radians);

        public override int GetHashCode() => radians.GetHashCode();

        /// <summary>
        /// Text is in degrees, so FromRadians(Math.PI) prints as 180°.
        /// </summary>
        public override string ToString() => Degrees + "°";
    }
}
