/*
 * Routes metadata requests for images and layers to registered providers, checking each one for
 * the image or layer provider interface and trying them in registration order. Typed get and set
 * calls go only to the first matching provider whose CanServe accepts the requested type. Copy and
 * store calls go to every matching provider. The enumeration methods chain all providers'
 * key/value pairs into one lazy sequence. Providers must be added through AddProvider before any
 * request, because an empty list makes every lookup return null, false or nothing.
 */
using Maps.Common.Services.Metadata.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Maps.Common.Services.Metadata
{
    public class MetadataService : IMetadataService
    {
        /// <summary>
        /// Kept in insertion order with no duplicate check, so earlier providers win typed lookups,
        /// and a provider added twice is called twice by the copy and store methods.
        /// </summary>
        internal readonly IList<IMetadataProvider> metaDataProviders = new List<IMetadataProvider>();

        public void AddProvider(IMetadataProvider metaDataProvider)
        {
            metaDataProviders.Add(metaDataProvider);
        }


        #region IImageMetadataService
        #region Read/Write
        /// <summary>
        /// The first image provider whose CanServe accepts typeof(T) answers, and later providers
        /// are never asked; null means no provider matched.
        /// </summary>
        public T GetImageMetadata<T>(Stream inputStream) where T : class
        {
            foreach (IMetadataProvider provider in metaDataProviders)
            {
                IImageMetadataProvider imgMetadataProvider = provider as IImageMetadataProvider;
                if (imgMetadataProvider != null && imgMetadataProvider.CanServe(typeof(T)))
                    return imgMetadataProvider.GetMetadata<T>(inputStream);
            }
            return null;
        }

        /// <summary>
        /// Only the first image provider that can serve T writes the data; if none matches, the
        /// call silently does nothing.
        /// </summary>
        public void SetImageMetadata<T>(Stream inputStream, T metaData) where T : class
        {
            foreach (IMetadataProvider provider in metaDataProviders)
            {
                IImageMetadataProvider imgMetadataProvider = provider as IImageMetadataProvider;
                if (imgMetadataProvider != null && imgMetadataProvider.CanServe(typeof(T)))
                {
                    imgMetadataProvider.SetMetadata<T>(inputStream, metaData);
                    break;
                }
            }
        }
        #endregion


        #region Handle
        /// <summary>
        /// Unlike the typed calls, this has no CanServe filter and no early exit, so every
        /// registered image handler performs its own copy into the target file.
        /// </summary>
        public void CopyImageMetadataWithParameters(string sourceImageFilePath, string targetImageFilePath,
         System.Drawing.Size targetImageSize, Point targetPhysicalPixelSize, Point stagePositionInMeters, string additionalMapsMetadata)
        {
            foreach (IMetadataProvider provider in metaDataProviders)
            {
                IImageMetadataHandler imgHandler = provider as IImageMetadataHandler;
                if (imgHandler != null)
                {
                    imgHandler.CopyImageMetadataWithParameters(sourceImageFilePath, targetImageFilePath,
            targetImageSize, targetPhysicalPixelSize, stagePositionInMeters, additionalMapsMetadata);
                }
            }
        }
        #endregion

        /// <summary>
        /// Because this is an iterator, nothing is read from inputStream until the caller
        /// enumerates, so the stream must stay open until enumeration ends. The pairs from each
        /// provider are appended with no merging, so the same key can appear more than once.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetAllImageMetadata(Stream inputStream)
        {
            foreach (IMetadataProvider provider in metaDataProviders)
            {
                IImageMetadataProvider imgMetadataProvider = provider as IImageMetadataProvider;
                if (imgMetadataProvider != null)
                {
                    IEnumerable<KeyValuePair<string, string>> metadataDict = imgMetadataProvider.GetAllImageMetadata(inputStream);
                    // A provider returning null just contributes no pairs instead of ending the
                    // whole sequence.
                    if (metadataDict != null)
                    {
                        foreach (KeyValuePair<string, string> kvp in metadataDict)
                        {
                            yield return kvp;
                        }
                    }
                }
            }
        }
        #endregion

        #region ILayerMetadataService

        /// <summary>
        /// Same first-match rule as GetImageMetadata, keyed by layer id instead of a stream.
        /// </summary>
        public T GetLayerMetadata<T>(Guid layerGuid) where T : class
        {
            foreach (IMetadataProvider provider in metaDataProviders)
            {
                ILayerMetadataProvider lyrMetadataProvider = provider as ILayerMetadataProvider;
                if (lyrMetadataProvider != null && lyrMetadataProvider.CanServe(typeof(T)))
                    return lyrMetadataProvider.GetMetadata<T>(layerGuid);
            }

            return null;
        }

        /// <summary>
        /// Every layer provider is asked to store, and the optional plane and channel are passed
        /// through unchanged, including when they are null.
        /// </summary>
        public void StoreAllLayerMetadata(Guid sourceLayerGuid, Guid targetLayerGuid, int? sourcePlane = null, int? sourceChannel = null)
        {
            foreach (IMetadataProvider provider in metaDataProviders)
            {
                ILayerMetadataProvider lyrMetadataProvider = provider as ILayerMetadataProvider;
                if (lyrMetadataProvider != null)
                    lyrMetadataProvider.StoreAllLayerMetadata(sourceLayerGuid, targetLayerGuid, sourcePlane, sourceChannel);
            }
        }

        public IEnumerable<KeyValuePair<string, string>> GetAllLayerMetadata(Guid layerGuid)
        {
            foreach (IMetadataProvider provider in metaDataProviders)
            {
                ILayerMetadataProvider lyrMetadataProvider = provider as ILayerMetadataProvider;
                if (lyrMetadataProvider != null)
                {
                    IEnumerable<KeyValuePair<string, string>> metadataDict = lyrMetadataProvider.GetAllLayerMetadata(layerGuid);
                    if (metadataDict != null)
                    {
                        foreach (KeyValuePair<string, string> kvp in metadataDict)
                        {
                            yield return kvp;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The return stops after the first provider that can serve T, so only one provider stores
        /// the value.
        /// </summary>
        public void SetLayerMetadata<T>(Guid layerGuid, T metaData) where T : class
        {
            foreach (IMetadataProvider provider in metaDataProviders)
            {
                ILayerMetadataProvider lyrMetadataProvider = provider as ILayerMetadataProvider;
                if (lyrMetadataProvider != null && lyrMetadataProvider.CanServe(typeof(T)))
                {
                    lyrMetadataProvider.SetMetadata<T>(layerGuid, metaData);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns as soon as any layer provider reports metadata for the layer, so later providers
        /// are skipped; it returns false when no providers are registered.
        /// </summary>
        public bool CheckMetadata(Guid layerGuid)
        {
            foreach (IMetadataProvider provider in metaDataProviders)
            {
                ILayerMetadataProvider lyrMetadataProvider = provider as ILayerMetadataProvider;
                if (lyrMetadataProvider != null && lyrMetadataProvider.CheckMetadata(layerGuid))
                    return true;
            }

            return false;
        }
        #endregion
    }
}
