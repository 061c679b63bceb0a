using Rendario.Applications.SAL;
using Rendario.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;

namespace Rendario.Applications.Perseus.Base.Types.Extension
{
    /// <summary>
    /// Helpers for reading SAL positions as Rendario types.
    /// </summary>
    public static class SalPositionExtension
    {
        /// <summary>
        /// Get R as Rotation (Angle Unit)
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public static Rendario.Types.Angle GetRotation(this Rendario.Applications.SAL.Position position)
        {
            // When R is absent, Angle.Empty is returned instead of reading R; callers must check
            // for Empty rather than null.
            if (position.HasR)
            {
                // Goes through the base Angle, so the value stays in radians end to end.
                return position.R.ToBase().ToRendarioType();
            }
            return Rendario.Types.Angle.Empty;
        }
    }
}
