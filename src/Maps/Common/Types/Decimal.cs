/*
 * Extension methods that compare numbers with a tolerance. The precision variants accept a
 * difference strictly below 10^-digitPrecision: with 2 digits, 1.004 vs 1.0 gives 0.004 < 0.01,
 * which is equal, but 1.02 is not. The delta variants accept a difference up to epsilon, or by
 * default up to 1e-15 times the larger magnitude. In the nullable overloads, two nulls count as
 * equal and a single null as unequal.
 */
using System;

namespace Maps.Common.Types;

public static class Decimal
{
    /// <summary>
    /// left is converted to double before subtracting, so 3 vs 3.0004 with 3 digits is equal.
    /// </summary>
    public static bool DoubleEqualsWithPrecision(this int left, double right, int digitPrecision)
    {
        if (digitPrecision < 0)
        {
            throw new InvalidOperationException("Digit precision must be positive");
        }

        return Math.Abs(left - right) < 1.0 / Math.Pow(10, digitPrecision);
    }
    public static bool DoubleEqualsWithPrecision(this double left, double right, int digitPrecision)
    {
        if (digitPrecision < 0)
        {
            throw new InvalidOperationException("Digit precision must be positive");
        }

        return Math.Abs(left - right) < 1.0 / Math.Pow(10, digitPrecision);
    }

    /// <summary>
    /// Here a null right is always unequal, because left cannot be null.
    /// </summary>
    public static bool DoubleEqualsWithPrecision(this double left, double? right, int digitPrecision)
    {
        if (digitPrecision < 0)
        {
            throw new InvalidOperationException("Digit precision must be positive");
        }

        return right.HasValue && (Math.Abs(left - right.Value) < 1.0 / Math.Pow(10, digitPrecision));
    }

    public static bool DoubleEqualsWithPrecision(this double? left, double? right, int digitPrecision)
    {
        return left.HasValue && right.HasValue ? left.Value.DoubleEqualsWithPrecision(right.Value, digitPrecision) : !left.HasValue && !right.HasValue;
    }
    public static bool DoubleEqualsWithDelta(this double left, double right, double? epsilon = null)
    {
        // The default tolerance scales with size: 1e6 vs 1e6+1e-10 passes, because the tolerance
        // is 1e-9. Comparing 0 with 0 passes since 0 <= 0, but 0 vs 1e-300 fails.
        return Math.Abs(left - right) <= (epsilon ?? (Math.Max(Math.Abs(left), Math.Abs(right)) * 0.000000000000001));
    }

    public static bool DoubleEqualsWithDelta(this double? left, double? right, double? epsilon = null)
    {
        return left.HasValue && right.HasValue && DoubleEqualsWithDelta(left.Value, right.Value, epsilon) || !left.HasValue && !right.HasValue;
    }

    /// <summary>
    /// The float difference is widened to double before the comparison with the power of ten.
    /// </summary>
    public static bool FloatEqualsWithPrecision(this float left, float right, int digitPrecision)
    {
        if (digitPrecision < 0)
        {
            throw new InvalidOperationException("Digit precision must be positive");
        }

        return Math.Abs(left - right) < 1.0 / Math.Pow(10, digitPrecision);
    }

    public static bool FloatEqualsWithPrecision(this float? left, float? right, int digitPrecision)
    {
        return left.HasValue && right.HasValue ? left.Value.FloatEqualsWithPrecision(right.Value, digitPrecision) : !left.HasValue && !right.HasValue;
    }

    public static bool FloatEqualsWithDelta(this float left, float right, float? epsilon = null)
    {
        // The default relative tolerance of 1e-15 is far below float resolution, so without an
        // explicit epsilon only exactly equal floats pass.
        return Math.Abs(left - right) <= (epsilon ?? (Math.Max(Math.Abs(left), Math.Abs(right)) * 0.000000000000001));
    }
}
