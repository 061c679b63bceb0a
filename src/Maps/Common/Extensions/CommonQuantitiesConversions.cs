/*
 * Converts Rendario quantity lengths and angles into base types and Rendario.Types values. Angles
 * are read in radians, and lengths are read through their explicit double conversion and passed on
 * as meters.
 */
using Maps.Common.Extensions;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.Extensions
{
    public static class CommonQuantitiesConversions
    {
        public static Length ToBaseType(this Rendario.Common.Quantities.Length value)
        {
            return Length.FromMeters((double)value);
        }
        public static Angle ToBaseType(this Rendario.Common.Quantities.Angle value)
        {
            return Angle.FromRadians(value.GetValue(Rendario.Common.Quantities.AngleUnit.Radians));
        }
        public static Rendario.Types.Length ToRendarioType(this Rendario.Common.Quantities.Length value)
        {
            return new Rendario.Types.Length((double)value);
        }

        public static Rendario.Types.Angle ToRendarioType(this Rendario.Common.Quantities.Angle value)
        {
            // Only this overload guards against null, returning null; the other conversions here
            // have no such check.
            if (value == null)
            {
                return null;
            }
            return new Rendario.Types.Angle(value.GetValue(Rendario.Common.Quantities.AngleUnit.Radians), Rendario.Types.AngleUnit.Radians);
        }

    }
}
