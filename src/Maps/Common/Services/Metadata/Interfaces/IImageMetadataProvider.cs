using System.Collections.Generic;
using System.IO;

namespace Maps.Common.Services.Metadata.Interfaces
{
    /// <summary>
    /// Provider that reads and writes metadata held in image streams rather than in layers.
    /// </summary>
    public interface IImageMetadataProvider : IMetadataProvider
    {
        /// <summary>
        /// Gets the metadata from the specified stream.
        /// </summary>
        /// <typeparam name="T">The type of the metadata to get</typeparam>
        /// <param name="inputStream">A stream of imageFile metadata.</param>
        T GetMetadata<T>(Stream inputStream) where T : class;

        /// <summary>
        /// Sets the metadata for the specified imageFile.
        /// </summary>
        /// <param name="targetStream">Input imageFile stream.</param>
        void SetMetadata<T>(Stream targetStream, T metaData) where T : class;

        /// <summary>
        /// Returns raw key/value pairs, so callers that need no typed model can read every entry.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> GetAllImageMetadata(Stream inputStream);
    }
}
