// Stand-in for the outside plug-in assembly Maps.Plugins.DataTypes: plug-in values in meters and
// radians; an unset position axis is null.
namespace Maps.Plugins.DataTypes
{
    public struct LengthValue
    {
        public LengthValue(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }
    }

    public struct AngleValue
    {
        public AngleValue(double radians)
        {
            Radians = radians;
        }

        public double Radians { get; }
    }

    public class PositionValue
    {
        public PositionValue(double? x, double? y, double? z, double? r, double? at, double? bt)
        {
            X = x.HasValue ? new LengthValue(x.Value) : (LengthValue?)null;
            Y = y.HasValue ? new LengthValue(y.Value) : (LengthValue?)null;
            Z = z.HasValue ? new LengthValue(z.Value) : (LengthValue?)null;
            R = r.HasValue ? new AngleValue(r.Value) : (AngleValue?)null;
            AT = at.HasValue ? new AngleValue(at.Value) : (AngleValue?)null;
            BT = bt.HasValue ? new AngleValue(bt.Value) : (AngleValue?)null;
        }

        public LengthValue? X { get; }
        public LengthValue? Y { get; }
        public LengthValue? Z { get; }
        public AngleValue? R { get; }
        public AngleValue? AT { get; }
        public AngleValue? BT { get; }
    }
}
