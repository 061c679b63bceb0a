/*
 * Inclusive range checks and equality tests for Limits values, with nullable overloads that handle
 * missing limits before delegating to the non-nullable ones.
 */
using Rendario.Applications.Perseus.Base.Types;
using System;


namespace Maps.Common.Extensions
{
    public static partial class LimitsExtensions
    {
        /// <summary>
        /// True when the value lies between Min and Max, both included.
        /// </summary>
        public static bool ValueIsInLimits<T>(this Limits<T> limits, T value)
        {
            // Comparer<T>.Default lets any comparable T work without a constraint. With Min 0 and
            // Max 10, both 0 and 10 pass and 11 fails.
            var comparer = System.Collections.Generic.Comparer<T>.Default;
            return comparer.Compare(value, limits.Min) >= 0 && comparer.Compare(value, limits.Max) <= 0;
        }

        public static bool IsEqual<T>(this Limits<T> limits, Limits<T>? otherLimits) where T : IComparable
        {
            // Equality uses CompareTo on both bounds, so a null other always yields false here.
            return otherLimits.HasValue
                && limits.Min.CompareTo(otherLimits.Value.Min) == 0
                && limits.Max.CompareTo(otherLimits.Value.Max) == 0;
        }

        public static bool ValueIsInLimits<T>(this Limits<T>? limits, T value)
        {
            // Missing limits contain nothing, so every value is out of limits.
            if (!limits.HasValue)
            {
                return false;
            }
            return ValueIsInLimits(limits.Value, value);
        }

        public static bool IsEqual<T>(this Rendario.Applications.Perseus.Base.Types.Limits<T>? limits, Rendario.Applications.Perseus.Base.Types.Limits<T>? otherLimits) where T : IComparable
        {
            if (!limits.HasValue)
            {
                // Two missing limits count as equal; missing against present counts as unequal.
                return !otherLimits.HasValue;
            }
            return IsEqual(limits.Value, otherLimits);
        }
    }
}
