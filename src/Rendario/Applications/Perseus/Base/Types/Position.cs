/*
 * Holds a stage position as six optional axes, three lengths and three angles, where null marks an
 * axis that is not known. The raw-number constructor passes each present value through
 * Length.FromMeters or Angle.FromRadians and keeps each null as null.
 */
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// A stage position; an axis that is not known is null, never zero.
    /// </summary>
    [DataContract]
    public struct Position
    {
        /// <summary>
        /// The angles default to null, so a caller giving only x, y and z leaves r, at and bt
        /// unknown rather than zero.
        /// </summary>
        public Position(Length? x, Length? y, Length? z, Angle? r = null, Angle? at = null, Angle? bt = null)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            AT = at;
            BT = bt;
        }

        /// <summary>
        /// Lengths in meters and angles in radians.
        /// </summary>
        public Position(double? x, double? y, double? z, double? r, double? at, double? bt)
            : this(Meters(x), Meters(y), Meters(z), Radians(r), Radians(at), Radians(bt))
        {
        }

        [DataMember]
        public Length? X { get; set; }

        [DataMember]
        public Length? Y { get; set; }

        [DataMember]
        public Length? Z { get; set; }

        [DataMember]
        public Angle? R { get; set; }

        [DataMember]
        public Angle? AT { get; set; }

        [DataMember]
        public Angle? BT { get; set; }

        private static Length? Meters(double? value) => value.HasValue ? Length.FromMeters(value.Value) : (Length?)null;

        private static Angle? Radians(double? value) => value.HasValue ? Angle.FromRadians(value.Value) : (Angle?)null;
    }
}
