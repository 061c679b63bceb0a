using Rendario.Applications.Perseus.Base.Types;
using System;


namespace Maps.Common.Extensions
{
    public static partial class LimitsExtensions
    {
        /// <summary>
        /// A missing limits value counts as not in limits.
        /// </summary>
        public static bool ValueIsInLimits<T>(this Limits<T>? limits, T value)
        {
            if (!limits.HasValue)
            {
                return false;
            }
            return ValueIsInLimits(limits.Value, value);
        }

        public static bool IsEqual<T>(this Rendario.Applications.Perseus.Base.Types.Limits<T>? limits, Rendario.Applications.Perseus.Base.Types.Limits<T>? otherLimits) where T : IComparable
        {
            // Two missing limits are equal. Missing and present limits are not.
            if (!limits.HasValue)
            {
                return !otherLimits.HasValue;
            }
            return IsEqual(limits.Value, otherLimits);
        }
    }
}
