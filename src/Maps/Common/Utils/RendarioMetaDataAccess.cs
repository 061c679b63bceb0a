using BitMiracle.LibTiff.Classic;
using Rendario.Common.Metadata;
using Maps.Common.Properties;
using System;
using System.IO;

namespace Maps.Common.Utils
{
    /// <summary>
    /// The main purpose of this static class is to keep a reference to the RENDARIO TIFF Extender around while the Tiff
    /// is being used.  This prevents errors in that regard.
    /// 
    /// Use of raw TIFF is deprecated, GetRendarioTiffTagXml may still be used to load existing images, but the methods to
    /// write are no longer in use.
    /// </summary>
    public static class RendarioMetaDataAccess
    {
        /// <summary>
        /// Gets the RENDARIO metadata from a Tiff file location.
        /// </summary>
        /// <param name="filename">Path to the file containing the data.</param>
        /// <returns>MetadataQuantified</returns>
        public static MetadataQuantified GetRendarioTiffTagXml(string filename)
        {
            // The extender is kept alive for as long as the Tiff is open, so that tag 34683 is
            // registered while it is being read.
            using (var extender = new RendarioTiffTagExtender())
            {
                // Tiff.Open returns null when the file can't be opened, and the GetField call
                // below then throws NullReferenceException.
                using (Tiff image = Tiff.Open(filename, "r"))
                {
                    // Only the first directory is read, and the tag value is taken as serialized
                    // metadata text.
                    FieldValue[] value = image.GetField((TiffTag)34683);
                    // Throws TiffTagNotFoundException when the tag is missing or empty, instead of
                    // handing null to Deserialize.
                    ThrowIfFieldValueIsEmpty(value);
                    return MetadataQuantified.Deserialize(value[0].ToString());
                }
            }
        }

        /// <summary>
        /// Sets the RENDARIO metadata into a Tiff file with existing data and saves the result back to the old filename.
        /// </summary>
        /// <param name="filename">Path to the file containing the image to be modified.</param>
        /// <param name="metaData">The metadata (XML format) to be added to the Tiff.</param>
        public static void SetRendarioTiffTagXml(string filename, MetadataQuantified metaData)
        {
            try
            {
                using (var extender = new RendarioTiffTagExtender())
                {
                    // The metadata is serialized before the file is opened, so a failure here
                    // leaves the file untouched.
                    string metaDataString = metaData.Serialize();
                    using (Tiff image = Tiff.Open(filename, "a"))
                    {
                        if (image == null)
                        {
                            Log.Warning(string.Format("Attempt to append rendario metadata to image {0} failed because opening it failed.", filename));
                            return;
                        }

                        // The metadata is always written to the first image directory.
                        image.SetDirectory(0);
                        image.SetField((TiffTag)34683, new object[] { metaDataString });
                        // CheckpointDirectory writes the directory to the file without closing it.
                        // The using block then closes the Tiff.
                        image.CheckpointDirectory();
                    }
                }
            }
            catch (System.NullReferenceException e)
            {
                // Only NullReferenceException is caught and logged. Any other exception reaches
                // the caller.
                Log.Error("Error trying to set RENDARIO metadata into Tiff image.", e);
            }
        }

        #region Helper Methods
        private static void ThrowIfFieldValueIsEmpty(FieldValue[] value)
        {
            if ((value == null) || (value.Length == 0) || (value[0].Value == null))
            {
                throw new TiffTagNotFoundException();
            }
        }
        #endregion
    }
}
