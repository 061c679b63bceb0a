using System;
using System.Runtime.Serialization;
using Rendario.Types;
using Decimal = Maps.Common.Types.Decimal;

namespace Rendario.Applications.Common.TilingMath
{
    [DataContract(IsReference = true)]
    public class Plane
    {
        /// <summary>
        /// Decimal places passed to the equality check, so only values extremely close to zero
        /// count as zero.
        /// </summary>
        private const int FloatingPointComparisonTolerance = 18;

        // Represents the plane in equation form: ax + by + cz + d = 0
        [DataMember]
        private double a;
        [DataMember]
        private double b;
        [DataMember]
        private double c;
        [DataMember]
        private double d;

        /// <summary>
        /// The three points are converted into a unique plane in space.
        /// </summary>
        /// <param name="xy1"> (xy1.x, xy1.y, z1) as the first point </param>
        /// <param name="z1"> (xy1.x, xy1.y, z1) as the first point </param>
        /// <param name="xy2"> (xy2.x, xy2.y, z2) as the second point </param>
        /// <param name="z2"> (xy2.x, xy2.y, z2) as the second point </param>
        /// <param name="xy3"> (xy3.x, xy3.y, z3) as the third point </param>
        /// <param name="z3"> (xy3.x, xy3.y, z3) as the third point </param>
        public Plane(PointLength xy1, Length z1, PointLength xy2, Length z2, PointLength xy3, Length z3)
        {
            // Two edge vectors from the first point; their cross product gives the normal (a, b,
            // c).
            var a1 = new[] { (xy2.X - xy1.X).RawValue, (xy2.Y - xy1.Y).RawValue, (z2 - z1).RawValue };
            var b1 = new[] { (xy3.X - xy1.X).RawValue, (xy3.Y - xy1.Y).RawValue, (z3 - z1).RawValue };

            a = a1[1] * b1[2] - a1[2] * b1[1];
            b = a1[2] * b1[0] - a1[0] * b1[2];
            c = a1[0] * b1[1] - a1[1] * b1[0];
            // Chosen so the first point satisfies the equation; the other two do so through the
            // cross product.
            d = 0 - (a * xy1.X.RawValue + b * xy1.Y.RawValue + c * z1.RawValue);

            // Very small differences in the points can give unexpected results. We want to be aware of these.
            if (Decimal.DoubleEqualsWithPrecision(a, 0.0, FloatingPointComparisonTolerance) && 
                Decimal.DoubleEqualsWithPrecision(b, 0.0, FloatingPointComparisonTolerance) && 
                Decimal.DoubleEqualsWithPrecision(c, 0.0, FloatingPointComparisonTolerance))
                throw new ArgumentException("The given points are in a line." +
                    "  A plane requires three points not on the same line.");

            // A zero c means a vertical plane, on which z cannot be solved from x and y, and GetZ
            // would divide by zero.
            if (Decimal.DoubleEqualsWithPrecision(c, 0.0, FloatingPointComparisonTolerance))
                throw new ArgumentException(
                    "The differences between the points are too small. Reduce magnification or use a different focus strategy.");
        }


        /// <summary>
        /// Solves ax + by + cz + d = 0 for z, e.g. a=1, b=0, c=-1, d=2 at x=3 gives z=5, in raw
        /// units of the default length unit.
        /// </summary>
        public Length GetZ(PointLength xy)
        {
            return new Length(
                -(this.a * xy.X.RawValue + this.b * xy.Y.RawValue + this.d) / this.c,
                Length.Empty.DefaultUnit);
        }
    }
}
