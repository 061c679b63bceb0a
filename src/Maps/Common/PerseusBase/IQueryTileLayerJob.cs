using System;
using System.Collections.Generic;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// A job that can be asked which tile layers it works on.
    /// </summary>
    public interface IQueryTileLayerJob : IJob
    {
        bool Contains(Guid layerGuid);
        /// <summary>
        /// Asks about layers other than layerGuid, unlike Contains.
        /// </summary>
        bool ContainsAnotherLayerExcept(Guid layerGuid);
    }

    /// <summary>
    /// A job working on several tile layers.
    /// </summary>
    public interface IMultiTileLayerJob : IQueryTileLayerJob
    {
        /// <summary>
        /// Read-only view of the layer Guids.
        /// </summary>
        IReadOnlyCollection<Guid> TileLayerGuids { get; }
    }

    /// <summary>
    /// A job working on a single tile layer.
    /// </summary>
    public interface ITileLayerJob : IQueryTileLayerJob
    {
        Guid TileLayerGuid { get; }
    }
}
