// Stand-in for the maker's Rendario.Types assembly: an immutable angle held in radians.
namespace Rendario.Types
{
    public class Angle
    {
        private readonly double radians;

        public Angle(double value, AngleUnit unit)
        {
            radians = value * unit.Factor;
        }

        /// <summary>The angle that stands for "no angle"; it reads as zero.</summary>
        public static readonly Angle Empty = new Angle(0, AngleUnit.Radians);

        public double GetValue(AngleUnit unit) => radians / unit.Factor;

        public static Angle operator +(Angle a, Angle b) => new Angle(a.radians + b.radians, AngleUnit.Radians);

        public static Angle operator -(Angle a, Angle b) => new Angle(a.radians - b.radians, AngleUnit.Radians);
    }
}
