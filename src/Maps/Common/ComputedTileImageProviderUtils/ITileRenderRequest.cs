namespace Maps.Common.ComputedTileImageProviderUtils
{
    /// <summary>
    /// A request to render a tile of a pyramid level.
    /// </summary>
    public interface ITileRenderRequest
    {
        /// <summary>
        /// Level, Column and Row together address one tile in the pyramid.
        /// </summary>
        int Level { get; }
        int Column { get; }
        int Row { get; }

        /// <summary>
        /// True as long as the result of the request is still needed.
        /// </summary>
        bool StillCurrent { get; }
    }
}
