using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// An angle, held in radians.
    /// </summary>
    [DataContract]
    public struct Angle : IComparable<Angle>, IEquatable<Angle>
    {
        /// <summary>
        /// Degree and Degrees, Radian and Radians name the same unit.
        /// </summary>
        public enum AngleUnit
        {
            Radians,
            Radian = Radians,
            Degrees,
            Degree = Degrees
        }

        [DataMember]
        private double radians;

        public Angle(double value, AngleUnit unit)
        {
            radians = unit == AngleUnit.Degrees ? value * Math.PI / 180.0 : value;
        }

        public static Angle Empty => new Angle();

        public double Radians => radians;

        public double Degrees => radians * 180.0 / Math.PI;

        public static Angle FromRadians(double radians) => new Angle(radians, AngleUnit.Radians);

        public static Angle FromDegrees(double degrees) => new Angle(degrees, AngleUnit.Degrees);

        public static Angle operator +(Angle a, Angle b) => FromRadians(a.radians + b.radians);

        public static Angle operator -(Angle a, Angle b) => FromRadians(a.radians - b.radians);

        public static bool operator ==(Angle a, Angle b) => a.radians == b.radians;

        public static bool operator !=(Angle a, Angle b) => a.radians != b.radians;

        public int CompareTo(Angle other) => radians.CompareTo(other.radians);

        public bool Equals(Angle other) => radians.Equals(other.radians);

        public override bool Equals(object obj) => obj is Angle other && Equals(other);

        public override int GetHashCode() => radians.GetHashCode();

        public override string ToString() => Degrees + "°";
    }
}
