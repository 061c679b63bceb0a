// Stand-in for the maker's Rendario.Common.Quantities assembly: quantities held as one number in
// their base unit (meters, radians).
using System;

namespace Rendario.Common.Quantities
{
    public enum AngleUnit
    {
        Radians,
        Degrees
    }

    public class Quantity
    {
        public Quantity(double value)
        {
            Value = value;
        }

        /// <summary>The value in the base unit.</summary>
        public double Value { get; }

        public static implicit operator double(Quantity quantity) => quantity.Value;
    }

    public class Length : Quantity
    {
        public Length(double meters) : base(meters)
        {
        }
    }

    public class Angle : Quantity
    {
        public Angle(double radians) : base(radians)
        {
        }

        public double GetValue() => Value;

        public double GetValue(AngleUnit unit) => unit == AngleUnit.Degrees ? Value * 180.0 / Math.PI : Value;
    }
}
