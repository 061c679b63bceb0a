using Rendario.Types;

namespace Maps.Common.Extensions;

/// <summary>
///     Collection of SAL type extension methods.
/// </summary>
public static class
    SalTypeConversions
{
    #region base type conversions

    /// <summary>
    ///     Convert Position to Base library Position.
    /// </summary>
    public static Rendario.Applications.Perseus.Base.Types.Position ToBaseType(this Rendario.Applications.SAL.Position pos)
    {
        // Each axis is converted only when its Has flag is set, so an unset SAL axis never reads
        // as zero in the base position.
        return new Rendario.Applications.Perseus.Base.Types.Position
                (
                 pos.HasX ? pos.X.ToBaseType() : (Rendario.Applications.Perseus.Base.Types.Length?)null,
                 pos.HasY ? pos.Y.ToBaseType() : (Rendario.Applications.Perseus.Base.Types.Length?)null,
                 pos.HasZ ? pos.Z.ToBaseType() : (Rendario.Applications.Perseus.Base.Types.Length?)null,
                 pos.HasR ? pos.R.ToBaseType() : (Rendario.Applications.Perseus.Base.Types.Angle?)null,
                 pos.HasAT ? pos.AT.ToBaseType() : (Rendario.Applications.Perseus.Base.Types.Angle?)null,
                 pos.HasBT ? pos.BT.ToBaseType() : (Rendario.Applications.Perseus.Base.Types.Angle?)null);
    }

    /// <summary>
    ///     Convert ScanResolution to Base library ScanResolution.
    /// </summary>
    public static Rendario.Applications.Perseus.Base.Types.ScanResolution ToBaseType(this Rendario.Applications.SAL.ScanResolution res)
    {
        // The width and height are copied unchanged, in that order.
        return new Rendario.Applications.Perseus.Base.Types.ScanResolution(res.Width, res.Height);
    }

    /// <summary>
    ///     Returns the value of the Rotation angle, or <see cref="UnitBase{TUnit,TValue}.Empty" /> if R is not set.
    /// </summary>
    public static Rendario.Types.Angle GetRotation(this Rendario.Applications.SAL.Position position)
    {
        // An unset R yields Angle.Empty rather than zero, so callers can tell a missing rotation
        // from a real zero.
        return position.HasR ? position.R.ToRendarioType() : Rendario.Types.Angle.Empty;
    }

    #endregion
}
