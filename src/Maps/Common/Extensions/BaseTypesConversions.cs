/*
 * Extension methods that turn base-type lengths, angles, positions and scan resolutions into
 * Rendario library types. Lengths are passed on as meters and angles as radians. Each call builds
 * a new object and keeps no state.
 */
using Rendario.Applications.Perseus.Base.Types;
using System;

namespace Maps.Common.Extensions
{
    /// <summary>
    /// Converts base-type quantities into the Rendario libraries, always through SI units: meters
    /// and radians.
    /// </summary>
    public static class BaseTypesConversions
    {
        public static Rendario.Types.Length ToRendarioType(this Length value)
        {
            return new Rendario.Types.Length(value.Meters);
        }

        public static Rendario.Types.Angle ToRendarioType(this Angle value)
        {
            return new Rendario.Types.Angle(value.Radians, Rendario.Types.AngleUnit.Radians);
        }

        /// <summary>
        ///  Convert a position to a PointLength. Note that only X and Y positions are taken into account
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Rendario.Types.PointLength ToPointLength(this Position value)
        {
            // Reads X.Value and Y.Value, so both axes must hold a value or the nullable access
            // throws; Z, R, AT and BT are dropped.
            return new Rendario.Types.PointLength(value.X.Value.ToRendarioType(), value.Y.Value.ToRendarioType());
        }
        public static Rendario.Common.Quantities.Length ToQuantity(this Length value)
        {
            return new Rendario.Common.Quantities.Length(value.Meters);
        }

        public static Rendario.Common.Quantities.Angle ToQuantity(this Angle value)
        {
            return new Rendario.Common.Quantities.Angle(value.Radians);
        }
        public static Rendario.Applications.SAL.Position ToSal(this Position pos)
        {
            // Only axes that hold a value are copied, and absent ones keep whatever the new SAL
            // position starts with; a position with only X set yields a SAL position with only X
            // assigned.
            Rendario.Applications.SAL.Position result = new Rendario.Applications.SAL.Position();

            if (pos.X.HasValue)
                result.X = pos.X.Value.ToQuantity();
            if (pos.Y.HasValue)
                result.Y = pos.Y.Value.ToQuantity();
            if (pos.Z.HasValue)
                result.Z = pos.Z.Value.ToQuantity();
            if (pos.R.HasValue)
                result.R = pos.R.Value.ToQuantity();
            if (pos.AT.HasValue)
                result.AT = pos.AT.Value.ToQuantity();
            if (pos.BT.HasValue)
                result.BT = pos.BT.Value.ToQuantity();
            return result;

        }
        public static Rendario.Applications.SAL.ScanResolution ToSal(this ScanResolution res)
        {
            // Width and height are passed through unchanged, in that order.
            return new Rendario.Applications.SAL.ScanResolution(res.Width, res.Height);
        }
    }
}
