using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Types.Length;

namespace Maps.Common.Extensions;

/// <summary>
///     Extension methods for misc types, including Rendario <see cref="Rendario.Types"/> and Base <see cref="Rendario.Applications.Perseus.Base.Types"/> types.
/// </summary>
public static class
    MiscTypeExtensions
{
    #region rendario types

    /// <summary>
    ///     Get the size of a <see cref="FovRectangle" /> as <see cref="SizeLength" /> value.
    /// </summary>
    public static SizeLength GetAsSizeLength(this Rendario.Applications.Perseus.Base.Types.FovRectangle value)
    {
        // The size is taken from the rectangle's width and height only; its position is ignored.
        return new SizeLength(value.Width.ToRendarioType(), value.Height.ToRendarioType());
    }

    /// <summary>
    ///     Get the top-left of a <see cref="FovRectangle" /> as <see cref="PointLength" /> value.
    /// </summary>
    public static PointLength GetTopLeftAsPointLength(this Rendario.Applications.Perseus.Base.Types.FovRectangle value)
    {
        // Left is passed as the X argument and Top as the Y argument of the point.
        return new PointLength(value.Left.ToRendarioType(), value.Top.ToRendarioType());
    }

    /// <summary>
    ///     Get the center of a <see cref="FovRectangle" /> as <see cref="PointLength" /> value.
    /// </summary>
    public static PointLength GetCenterAsPointLength(this Rendario.Applications.Perseus.Base.Types.FovRectangle value)
    {
        // X and Y are used as the center of the rectangle, unlike Left and Top, which mark the
        // corner.
        return new PointLength(value.X.ToRendarioType(), value.Y.ToRendarioType());
    }

    #endregion

    #region angle extensions

    /// <summary>
    ///     Unwind an Angle in the range 0-360 degrees.
    /// </summary>
    public static Angle Unwind0To360(this Angle value)
    {
        // Full turns are added until the angle is non-negative, for example -370° becomes -10° and
        // then 350°.
        while (value.GetValue(AngleUnit.Degrees) < 0)
        {
            value += new Angle(360, AngleUnit.Degrees);
        }
        // Exactly 360° is left as is, so the result lies in [0, 360] with both ends included.
        while (value.GetValue(AngleUnit.Degrees) > 360)
        {
            value -= new Angle(360, AngleUnit.Degrees);
        }

        return value;
    }

    /// <summary>
    ///     Unwind an angle in the range -180-180 degrees.
    /// </summary>
    public static Angle Unwind180ToNeg180(this Angle value)
    {
        // The angle is first normalised to [0, 360], then anything above 180 is shifted down by a
        // full turn, for example 270° becomes -90°.
        double angle = Unwind0To360(value).GetValue(AngleUnit.Degrees);
        if (angle > 180)
        {
            // This equals angle - 360. A value of exactly 180 stays 180, and 360 becomes 0.
            angle = -180 + (angle - 180);
        }

        return new Angle(angle, AngleUnit.Degrees);
    }

    #endregion

    #region misc

    /// <summary>
    ///     Convert a <see cref="Rendario.Types.Percentage"/> to a double.
    /// </summary>
    /// <param name="value">Value to convert</param>
    /// <returns>Converted double value</returns>
    public static double ToDouble(this Percentage value)
    {
        // The raw value is a percent number, so 50 becomes 0.5.
        return value.RawValue / 100;
    }

    /// <summary>
    ///     Convert a double to a <see cref="Rendario.Types.Percentage"/>.
    /// </summary>
    /// <param name="value">Value to convert</param>
    /// <returns>Converted <see cref="Rendario.Types.Percentage"/> value</returns>
    public static Percentage ToRendarioType(this double value)
    {
        return new Percentage { RawValue = value * 100.0 };
    }

    /// <summary>
    ///     Convert SAL <see cref="Rendario.Applications.SAL.Limits{T}" /> of type <see cref="Rendario.Common.Quantities.Length" /> to base limits of type <see cref="Rendario.Applications.Perseus.Base.Types.Limits{T}" />.
    /// </summary>
    /// <param name="limits"> SAL limits. </param>
    /// <returns> Converted base limits. </returns>
    public static Rendario.Applications.Perseus.Base.Types.Limits<Rendario.Applications.Perseus.Base.Types.Length> ToBaseType(
        this Rendario.Applications.SAL.Limits<Rendario.Common.Quantities.Length> limits)
    {
        // Min.Value and Max.Value are taken as meters.
        return new Rendario.Applications.Perseus.Base.Types.Limits<Rendario.Applications.Perseus.Base.Types.Length>
        {
            Min = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(limits.Min.Value),
            Max = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(limits.Max.Value)
        };
    }

    /// <summary>
    ///     Convert SAL <see cref="Rendario.Applications.SAL.Limits{T}" /> of type <see cref="Rendario.Types.Length"/> to base limits of type <see cref="Rendario.Applications.Perseus.Base.Types.Limits{T}" />.
    /// </summary>
    /// <param name="limits"> SAL limits. </param>
    /// <returns> Converted base limits. </returns>
    public static Rendario.Applications.Perseus.Base.Types.Limits<Rendario.Applications.Perseus.Base.Types.Length> ToBaseType(
        this Rendario.Applications.SAL.Limits<Rendario.Types.Length> limits)
    {
        // RawValue is taken as meters here. The result only matches other units if the raw value
        // is stored in meters.
        return new Rendario.Applications.Perseus.Base.Types.Limits<Rendario.Applications.Perseus.Base.Types.Length>
        {
            Min = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(limits.Min.RawValue),
            Max = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(limits.Max.RawValue)
        };
    }

    #endregion
}
