/*
 * Each method builds a new value from its argument and holds no state.
 */
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Extensions;


namespace Maps.Common.Extensions
{
    /// <summary>
    /// Conversions from Rendario.Types to base types and quantities, going through meters and
    /// radians.
    /// </summary>
    public static class RendarioTypesConversions
    {
        public static Length ToBaseType(this Rendario.Types.Length value)
        {
            // RawValue is taken as meters with no unit conversion, while ToQuantity below asks for
            // meters explicitly.
            return Length.FromMeters(value.RawValue);
        }
        public static Angle ToBaseType(this Rendario.Types.Angle value)
        {
            return Angle.FromRadians(value.GetValue(Rendario.Types.AngleUnit.Radians));
        }
        public static Position ToBaseType(this Rendario.Types.PointLength value)
        {
            // Only X and Y are carried over and the remaining four arguments are null, so a round
            // trip through ToPointLength keeps just the planar position.
            return new Position(value.X.ToBaseType(), value.Y.ToBaseType(), null, null, null, null);
        }
        public static Rendario.Common.Quantities.Length ToQuantity(this Rendario.Types.Length value)
        {
            return new Rendario.Common.Quantities.Length(value.GetValue(Rendario.Types.LinearUnit.Meters));
        }
        public static Rendario.Common.Quantities.Angle ToQuantity(this Rendario.Types.Angle value)
        {
            return new Rendario.Common.Quantities.Angle(value.GetValue(Rendario.Types.AngleUnit.Radians));
        }
    }
}
