using System;
using System.Linq;
using Maps.Plugins.DataTypes;

namespace Maps.Common.Extensions;

/// <summary>
///     Defines conversions from plugin data types - <see cref="LengthValue">base
///         type</see> to <see cref="Rendario.Applications.Perseus.Base.Types.Length">
///             common library</see> and <see
///                 cref="Rendario.Types.Length">Rendario Types</see>.
/// </summary>
public static class
    PluginTypeConversions
{
    #region base types

    /// <summary>
    ///     Convert plugin <see cref="LengthValue" /> value to <see cref="Rendario.Applications.Perseus.Base.Types.Length"/> value.
    /// </summary>
    public static Rendario.Applications.Perseus.Base.Types.Length ToBaseType(this global::Maps.Plugins.DataTypes.LengthValue value)
    {
        // Plugin lengths are held in meters, so the value passes through unscaled with the unit
        // stated explicitly.
        return new Rendario.Applications.Perseus.Base.Types.Length(value.Meters, Rendario.Applications.Perseus.Base.Types.Length.LengthUnit.Meters);
    }

    /// <summary>
    ///     Convert plugin <see cref="AngleValue" /> value to <see cref="Rendario.Applications.Perseus.Base.Types.Angle"/> value.
    /// </summary>
    public static Rendario.Applications.Perseus.Base.Types.Angle ToBaseType(this AngleValue value)
    {
        // Plugin angles are held in radians, so no conversion factor is applied here.
        return new Rendario.Applications.Perseus.Base.Types.Angle(value.Radians, Rendario.Applications.Perseus.Base.Types.Angle.AngleUnit.Radians);
    }

    /// <summary>
    ///     Convert plugin <see cref="PositionValue" /> value to <see cref="Rendario.Applications.Perseus.Base.Types.Position"/> value.
    /// </summary>
    public static Rendario.Applications.Perseus.Base.Types.Position ToBaseType(this PositionValue pos)
    {
        // Each axis stays null when unset, so an absent axis is never turned into a zero
        // coordinate.
        return new Rendario.Applications.Perseus.Base.Types.Position(pos.X?.Meters, pos.Y?.Meters, pos.Z?.Meters, pos.R?.Radians, pos.AT?.Radians, pos.BT?.Radians);
    }

    #endregion

    #region rendario types

    /// <summary>
    ///     Convert plugin <see cref="LengthValue" /> value to <see cref="Rendario.Types.Length"/> value.
    /// </summary>
    public static Rendario.Types.Length ToRendarioType(this global::Maps.Plugins.DataTypes.LengthValue value)
    {
        // The meter unit is named explicitly, so the plugin value keeps its scale in the Rendario type.
        return new Rendario.Types.Length(value.Meters, Rendario.Types.LinearUnit.Meters);
    }

    /// <summary>
    ///     Convert plugin <see cref="AngleValue" /> value to <see cref="Rendario.Types.Angle"/> value.
    /// </summary>
    public static Rendario.Types.Angle ToRendarioType(this AngleValue value)
    {
        // The radian unit is named explicitly, matching how plugin angles store their value.
        return new Rendario.Types.Angle(value.Radians, Rendario.Types.AngleUnit.Radians);
    }

    #endregion

    #region quantity types

    /// <summary>
    ///     Convert plugin <see cref="LengthValue" /> value to <see cref="Rendario.Common.Quantities.Length"/> value.
    /// </summary>
    public static Rendario.Common.Quantities.Length ToQuantity(this LengthValue value)
    {
        // This constructor receives the raw meter value with no unit argument.
        return new Rendario.Common.Quantities.Length(value.Meters);
    }

    /// <summary>
    ///     Convert plugin <see cref="AngleValue" /> value to <see cref="Rendario.Common.Quantities.Angle"/> value.
    /// </summary>
    public static Rendario.Common.Quantities.Angle ToQuantity(this AngleValue value)
    {
        return new Rendario.Common.Quantities.Angle(value.Radians);
    }

    #endregion

    #region to plugin data type

    /// <summary>
    ///     Convert <see cref="Rendario.Types.Length"/> to plugin <see cref="LengthValue"/> type.
    /// </summary>
    public static LengthValue ToPluginType(this Rendario.Types.Length value)
    {
        // Reading the value back in meters keeps the round trip with ToRendarioType lossless in scale.
        return new LengthValue(value.GetValue(Rendario.Types.LinearUnit.Meters));
    }

    /// <summary>
    ///     Convert <see cref="Rendario.Types.Angle"/> to plugin <see cref="AngleValue"/> type.
    /// </summary>
    public static AngleValue ToPluginType(this Rendario.Types.Angle value)
    {
        // Reading in radians matches the unit that plugin angle values are built from.
        return new AngleValue(value.GetValue(Rendario.Types.AngleUnit.Radians));
    }

    /// <summary>
    ///     Convert <see cref="Rendario.Common.Quantities.Length"/> to plugin <see cref="LengthValue"/> type.
    /// </summary>
    public static LengthValue ToPluginType(this Rendario.Common.Quantities.Length value)
    {
        // The explicit cast yields the raw stored number, which ToQuantity fills with meters.
        return new LengthValue((double)value);
    }

    /// <summary>
    ///     Convert <see cref="Rendario.Common.Quantities.Angle"/> to plugin <see cref="AngleValue"/> type.
    /// </summary>
    public static AngleValue ToPluginType(this Rendario.Common.Quantities.Angle value)
    {
        // The angle is read in radians, which is the unit plugin angles carry.
        return new AngleValue(value.GetValue(Rendario.Common.Quantities.AngleUnit.Radians));
    }

    #endregion

    #region sal

    /// <summary>
    ///     Convert a plugin <see cref="PositionValue" /> to an SAL <see cref="Rendario.Applications.SAL.Position" />.
    /// </summary>
    /// <param name="pos"> Plugin position to convert. </param>
    /// <returns> Converted position. </returns>
    public static Rendario.Applications.SAL.Position ToSal(this PositionValue pos)
    {
        // Only axes that are present on the plugin position get set, so unset axes stay unset on
        // the SAL position.
        var salPos = new Rendario.Applications.SAL.Position();
        if (pos.X.HasValue)
        {
            salPos.X = pos.X.Value.ToQuantity();
        }

        if (pos.Y.HasValue)
        {
            salPos.Y = pos.Y.Value.ToQuantity();
        }

        if (pos.Z.HasValue)
        {
            salPos.Z = pos.Z.Value.ToQuantity();
        }

        // Angle axes go through the angle ToQuantity overload, so R, AT and BT are passed in
        // radians.
        if (pos.R.HasValue)
        {
            salPos.R = pos.R.Value.ToQuantity();
        }
        if (pos.AT.HasValue)
        {
            salPos.AT = pos.AT.Value.ToQuantity();
        }
        if (pos.BT.HasValue)
        {
            salPos.BT = pos.BT.Value.ToQuantity();
        }
        return salPos;
    }

    /// <summary>
    ///     Convert SAL <see cref="Rendario.Applications.SAL.Position" /> to a plugin <see cref="PositionValue" />.
    /// </summary>
    /// <param name="pos"> SAL position to convert. </param>
    /// <returns> Converted position. </returns>
    public static PositionValue ToPluginType(this Rendario.Applications.SAL.Position pos)
    {
        // Length axes pass the raw quantity value, while angle axes are read in radians; an unset
        // axis becomes null.
        return new PositionValue(pos.HasX ? pos.X.Value : (double?)null,
                                 pos.HasY ? pos.Y.Value : (double?)null,
                                 pos.HasZ ? pos.Z.Value : (double?)null,
                                 pos.HasR ? pos.R.GetValue(Rendario.Common.Quantities.AngleUnit.Radians) : (double?)null,
                                 pos.HasAT ? pos.AT.GetValue(Rendario.Common.Quantities.AngleUnit.Radians) : (double?)null,
                                 pos.HasBT ? pos.BT.GetValue(Rendario.Common.Quantities.AngleUnit.Radians) : (double?)null);
    }

    #endregion

    #region rendario.commons

    /// <summary>
    ///     Convert base <see cref="Rendario.Applications.Perseus.Base.Types.Length" /> to a plugin <see cref="LengthValue"/>.
    /// </summary>
    /// <param name="value"> Base <see cref="Rendario.Applications.Perseus.Base.Types.Length" /> value to convert. </param>
    /// <returns> Converted <see cref="LengthValue" /> value. </returns>
    public static LengthValue ToPluginType(this Rendario.Applications.Perseus.Base.Types.Length value)
    {
        // Base lengths expose meters directly, matching the plugin unit.
        return new LengthValue(value.Meters);
    }

    /// <summary>
    ///     Convert base <see cref="Rendario.Applications.Perseus.Base.Types.Angle" /> to a plugin <see cref="AngleValue"/>.
    /// </summary>
    /// <param name="value"> Base <see cref="Rendario.Applications.Perseus.Base.Types.Angle" /> value to convert. </param>
    /// <returns> Converted <see cref="AngleValue" /> value. </returns>
    public static AngleValue ToPluginType(this Rendario.Applications.Perseus.Base.Types.Angle value)
    {
        return new AngleValue(value.Radians);
    }

    /// <summary>
    ///     Convert base <see cref="Rendario.Applications.Perseus.Base.Types.Position" /> to a plugin <see cref="PositionValue" />.
    /// </summary>
    /// <param name="pos"> Base position to convert. </param>
    /// <returns> Converted position. </returns>
    public static PositionValue ToPluginType(this Rendario.Applications.Perseus.Base.Types.Position pos)
    {
        // Each missing axis stays null instead of defaulting to zero.
        return new PositionValue(pos.X.HasValue ? pos.X.Value.Meters : (double?)null,
                                 pos.Y.HasValue ? pos.Y.Value.Meters : (double?)null,
                                 pos.Z.HasValue ? pos.Z.Value.Meters : (double?)null,
                                 pos.R.HasValue ? pos.R.Value.Radians : (double?)null,
                                 pos.AT.HasValue ? pos.AT.Value.Radians : (double?)null,
                                 pos.BT.HasValue ? pos.BT.Value.Radians : (double?)null);
    }

    #endregion
}
