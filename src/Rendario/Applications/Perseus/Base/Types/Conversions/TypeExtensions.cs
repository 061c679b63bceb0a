using System;
using System.Linq;
using Rendario.Common.Quantities;

namespace Rendario.Applications.Perseus.Base.Types.Conversions
{
    /// <summary>
    /// Bridges three length and angle representations: the base SDK Length and Angle, the
    /// Rendario.Types values and the Rendario.Common.Quantities values; lengths pass through as
    /// meters and angles as radians.
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>
        /// Width and Height of the field of view become the size components.
        /// </summary>
        public static Rendario.Types.SizeLength GetAsSizeLength(this FovRectangle value)
        {
            return new Rendario.Types.SizeLength(ToRendarioType(value.Width), ToRendarioType(value.Height));
        }

        /// <summary>
        /// Uses Left and Top, so the result is the corner of the field of view, not its center.
        /// </summary>
        public static Rendario.Types.PointLength GetTopLeftAsPointLength(this FovRectangle value)
        {
            return new Rendario.Types.PointLength(ToRendarioType(value.Left), ToRendarioType(value.Top));
        }

        /// <summary>
        /// X and Y of the field of view are taken as its center, unlike GetTopLeftAsPointLength.
        /// </summary>
        public static Rendario.Types.PointLength GetCenterAsPointLength(this FovRectangle value)
        {
            return new Rendario.Types.PointLength(ToRendarioType(value.X), ToRendarioType(value.Y));
        }

        /// <summary>
        /// Converts the X and Y coordinates of a position
        /// </summary>
        /// <param name="value">A position</param>
        /// <returns>A PointLength</returns>
        public static Rendario.Types.PointLength ToPointLength(this Position value)
        {
            // Reads X.Value and Y.Value directly, so a position with no X or no Y throws rather
            // than yielding a partial point.
            return new Rendario.Types.PointLength(ToRendarioType(value.X.Value), ToRendarioType(value.Y.Value));
        }

        /// <param name="value">A Length</param>
        /// <returns>A base Length</returns>
        public static Length ToBase(this Rendario.Types.Length value)
        {
            // RawValue is passed as meters, so this relies on the raw value being stored in
            // meters.
            return Length.FromMeters(value.RawValue);
        }

        /// <summary>
        /// Both bounds are copied one for one as meters; Min is not checked against Max.
        /// </summary>
        public static Limits<Length> ToBase(this Rendario.Applications.SAL.Limits<Rendario.Types.Length> limits)
        {
            return new Limits<Length>
            {
                Min = Length.FromMeters(limits.Min.RawValue),
                Max = Length.FromMeters(limits.Max.RawValue)
            };
        }

        /// <summary>
        /// Convert Limits of <see cref="Rendario.Common.Quantities.Length"/> into base SDK
        /// <see cref="Length"/>.
        /// </summary>
        /// <param name="limits">Limits of <see cref="Rendario.Common.Quantities.Length"/></param>
        /// <returns>Limits of <see cref="Length"/>.</returns>
        public static Limits<Length> ToBase(this Rendario.Applications.SAL.Limits<Rendario.Common.Quantities.Length> limits)
        {
            // The cast to Quantity feeds the meter value of each bound into the base Length.
            return new Limits<Length>
            {
                Min = Length.FromMeters((Quantity)limits.Min),
                Max = Length.FromMeters((Quantity)limits.Max)
            };
        }

        /// <param name="value">A Quantity Length</param>
        /// <returns>A base Length</returns>
        public static Length ToBase(this Rendario.Common.Quantities.Length value)
        {
            return Length.FromMeters(value);
        }

        /// <param name="value">A base Length</param>
        /// <returns>A Length</returns>
        public static Rendario.Types.Length ToRendarioType(this Length value)
        {
            return new Rendario.Types.Length(value.Meters);
        }

        public static Rendario.Types.Length ToRendarioType(this Rendario.Common.Quantities.Length value)
        {
            return new Rendario.Types.Length(value);
        }


        /// <param name="value">An Angle</param>
        /// <returns>A base Angle</returns>
        public static Angle ToBase(this Rendario.Types.Angle value)
        {
            return Angle.FromRadians(value.GetValue(Rendario.Types.AngleUnit.Radians));
        }



        /// <summary>
        /// Returns Null if Input is Null
        /// </summary>
        /// <param name="value">An Angle quantity</param>
        /// <returns>An Angle</returns>
        public static Rendario.Types.Angle ToRendarioType(this Rendario.Common.Quantities.Angle value)
        {
            if (value == null)
            {
                return null;
            }
            else
            {
                // The quantity's value is taken as radians.
                return new Rendario.Types.Angle(value.GetValue(), Rendario.Types.AngleUnit.Radians);
            }
        }

        /// <summary>
        /// Shifts by whole turns until the angle lies in 0 to 360 degrees, both ends included.
        /// Example: -30 becomes 330 and 725 becomes 5. Exactly 360 stays 360, not 0.
        /// </summary>
        public static Rendario.Types.Angle Unwind0To360(this Rendario.Types.Angle value)
        {
            while (value.GetValue(Rendario.Types.AngleUnit.Degrees) < 0.0)
            {
                value = value + new Rendario.Types.Angle(360.0, Rendario.Types.AngleUnit.Degrees);
            }
            while (value.GetValue(Rendario.Types.AngleUnit.Degrees) > 360.0)
            {
                value = value - new Rendario.Types.Angle(360.0, Rendario.Types.AngleUnit.Degrees);
            }
            return value;
        }

        /// <summary>
        /// Maps into -180 to 180 degrees. Example: 270 unwinds to 270, then becomes -180 + 90 =
        /// -90. Exactly 180 stays 180, and 360 stays 360 because it is not wrapped.
        /// </summary>
        public static Rendario.Types.Angle Unwind180ToNeg180(this Rendario.Types.Angle value)
        {
            var temp = value.Unwind0To360().GetValue(Rendario.Types.AngleUnit.Degrees);
            if (temp > 180.0)
                temp = -180.0 + (temp - 180.0);
            return new Rendario.Types.Angle(temp, Rendario.Types.AngleUnit.Degrees);
        }

        /// <param name="value">An Angle quantity</param>
        /// <returns>A base Angle</returns>
        public static Angle ToBase(this Rendario.Common.Quantities.Angle value)
        {
            return Angle.FromRadians(value.GetValue());
        }

        /// <param name="value">A base Angle</param>
        /// <returns>An Angle</returns>
        public static Rendario.Types.Angle ToRendarioType(this Angle value)
        {
            return new Rendario.Types.Angle(value.Radians, Rendario.Types.AngleUnit.Radians);
        }


        public static double ToDouble(this Rendario.Types.Percentage value)
        {
            // Percentage holds 0 to 100, so 50 returns 0.5. Values outside that range are scaled
            // the same way, without clamping.
            return value.RawValue / 100;
        }

        /// <summary>
        /// Percentage RendarioType uses 0-100, while a plain double uses a fraction between 0 to 1.0
        /// This function converts a fraction to a percentage
        /// </summary>
        /// <param name="value">A value between 0 and 1, inclusive</param>
        /// <returns>A percentage</returns>
        public static Rendario.Types.Percentage ToRendarioPercentage(this double value)
        {
            // Scales a fraction to percent, for example 0.25 becomes 25. The input range is not
            // enforced.
            return new Rendario.Types.Percentage() { RawValue = value * 100.0 };
        }

        /// <param name="value">A RendarioType Length</param>
        /// <returns>A Quantity Length</returns>
        public static Rendario.Common.Quantities.Length ToQuantity(this Rendario.Types.Length value)
        {
            return new Rendario.Common.Quantities.Length(value.GetValue(Rendario.Types.LinearUnit.Meters));
        }

        /// <param name="value">A base Length</param>
        /// <returns>A Quantity Length</returns>
        public static Rendario.Common.Quantities.Length ToQuantity(this Length value)
        {
            return new Rendario.Common.Quantities.Length(value.Meters);
        }

        /// <param name="value">A RendarioType angle</param>
        /// <returns>A Quantity Angle</returns>
        public static Rendario.Common.Quantities.Angle ToQuantity(this Rendario.Types.Angle value)
        {
            return new Rendario.Common.Quantities.Angle(value.GetValue(Rendario.Types.AngleUnit.Radians));
        }

        /// <param name="value">A base angle</param>
        /// <returns>A Quantity Angle</returns>
        public static Rendario.Common.Quantities.Angle ToQuantity(this Angle value)
        {
            return new Rendario.Common.Quantities.Angle(value.Radians);
        }

        /// <summary>
        /// Returns legacy SalPosition for base lib Position.
        /// </summary>
        /// <param name="pos">base lib Position.</param>
        /// <returns>Rendario.Applications.SAL.Position.</returns>
        public static Rendario.Applications.SAL.Position ToSalPosition(this Position pos)
        {
            // Only axes that have a value are set; axes without one are left as the SAL position's
            // defaults.
            var salPosition = new Rendario.Applications.SAL.Position();
            if (pos.X.HasValue)
                salPosition.X = ToQuantity(pos.X.Value);
            if (pos.Y.HasValue)
                salPosition.Y = ToQuantity(pos.Y.Value);
            if (pos.Z.HasValue)
                salPosition.Z = ToQuantity(pos.Z.Value);
            if (pos.R.HasValue)
                salPosition.R = ToQuantity(pos.R.Value);
            if (pos.AT.HasValue)
                salPosition.AT = ToQuantity(pos.AT.Value);
            if (pos.BT.HasValue)
                salPosition.BT = ToQuantity(pos.BT.Value);
            return salPosition;
        }

        /// <summary>
        /// Convert deprecated SAL Position to Position, deal with null condition.
        /// </summary>
        /// <param name="pos">SAL Position</param>
        /// <returns>Position</returns>
        public static Position ToBase(this Rendario.Applications.SAL.Position pos)
        {
            // Each axis is copied only when the SAL position reports it present, otherwise it
            // stays null, so missing axes are never read.
            var x = pos.HasX ? new Length?(ToBase(pos.X)) : null;
            var y = pos.HasY ? new Length?(ToBase(pos.Y)) : null;
            var z = pos.HasZ ? new Length?(ToBase(pos.Z)) : null;
            Angle? angle1 = pos.HasR ? new Angle?(ToBase(pos.R)) : null;
            Angle? angle2 = pos.HasAT ? new Angle?(ToBase(pos.AT)) : null;
            Angle? angle3 = pos.HasBT ? new Angle?(ToBase(pos.BT)) : null;

            var position = new Position(x, y, z, angle1, angle2, angle3);
            return position;
        }

        public static Position ToBase(this Rendario.Types.PointLength value)
        {
            // Only X and Y are carried over; Z and the three angles are left null.
            return new Position(new Length?(value.X.ToBase()), new Length?(value.Y.ToBase()), null, null, null, null);
        }

        /// <summary>
        /// Convert Rendario.Applications.SAL.ScanResolution to ScanResolution
        /// </summary>
        public static ScanResolution ToBase(this Rendario.Applications.SAL.ScanResolution res)
        {
            // Width and height are copied as is, with no validation.
            return new ScanResolution(res.Width, res.Height);
        }

        /// <summary>
        /// Convert ScanResolution to Rendario.Applications.SAL.ScanResolution
        /// </summary>
        public static Rendario.Applications.SAL.ScanResolution ToSal(this ScanResolution res)
        {
            return new Rendario.Applications.SAL.ScanResolution(res.Width, res.Height);
        }
    }
}
