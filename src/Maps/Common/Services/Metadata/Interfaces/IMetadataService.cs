/*
 * Single entry point for metadata. Providers are registered with AddProvider, and the other
 * members cover stream-based image metadata, file-to-file copying and Guid-keyed layer metadata.
 * Those members mirror the ones on IImageMetadataProvider, IImageMetadataHandler and
 * ILayerMetadataProvider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Maps.Common.Services.Metadata.Interfaces
{
    public interface IMetadataService
    {
        void AddProvider(IMetadataProvider metaDataProvider);

        T GetImageMetadata<T>(Stream inputStream) where T : class;
        void SetImageMetadata<T>(Stream inputStream, T metaData) where T : class;


        /// <summary>
        /// Unlike IImageMetadataHandler's method of the same name, this returns no success flag.
        /// </summary>
        void CopyImageMetadataWithParameters(string sourceImageFilePath, string targetImageFilePath, 
            System.Drawing.Size targetImageSize, Point targetPhysicalPixelSize, Point stagePositionInMeters,
            string additionalMapsMetadata);

        IEnumerable<KeyValuePair<string, string>> GetAllImageMetadata(Stream inputStream);
        /// <summary>
        /// sourcePlane and sourceChannel are optional and default to null.
        /// </summary>
        void StoreAllLayerMetadata(Guid sourceLayerGuid, Guid targetLayerGuid, int? sourcePlane = null, int? sourceChannel = null);

        T GetLayerMetadata<T>(Guid layerGuid) where T : class;
        IEnumerable<KeyValuePair<string, string>> GetAllLayerMetadata(Guid layerGuid);

        void SetLayerMetadata<T>(Guid layerGuid, T metaData) where T : class;
        bool CheckMetadata(Guid layerGuid);
    }
}
