using System;
using System.Collections.Generic;

namespace Maps.Common.Services.Metadata.Interfaces
{
    /// <summary>
    /// Provider that keeps metadata per layer, keyed by the layer guid.
    /// </summary>
    public interface ILayerMetadataProvider : IMetadataProvider
    {
        /// <summary>
        /// Gets the metadata for the specified layer.
        /// </summary>
        /// <typeparam name="T">The type of the metadata to get</typeparam>
        T GetMetadata<T>(Guid layerGuid) where T : class;

        IEnumerable<KeyValuePair<string, string>> GetAllLayerMetadata(Guid layerGuid);

        /// <summary>
        /// Leaving plane or channel null means no plane or channel is picked from the source layer.
        /// </summary>
        void StoreAllLayerMetadata(Guid sourceLayerGuid, Guid targetLayerGuid, int? sourcePlane = null, int? sourceChannel = null);

        /// <summary>
        /// Sets the metadata for the specified layer.
        /// </summary>
        /// <param name="layerGuid">targetLayer guid</param>
        /// <param name="metaData">metadata to put</param>
        void SetMetadata<T>(Guid layerGuid, T metaData) where T : class;

        bool CheckMetadata(Guid layerGuid);
    }
}
