using System;
using BitMiracle.LibTiff.Classic;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Registers the private data TIFF tags with LibTiff.
    /// 
    /// This allow LibTiff to parse metadata stored in the out of order structures.
    /// </summary>
    public sealed class RendarioTiffTagExtender : IDisposable
    {
        public const TiffTag TIFFTAG_RENDARIO_PRIVATEDATA_XL = (TiffTag)34680;
        public const TiffTag TIFFTAG_RENDARIO_PRIVATEDATA_XP = (TiffTag)34681;
        public const TiffTag TIFFTAG_RENDARIO_PRIVATEDATA_XT = (TiffTag)34682;
        public const TiffTag TIFFTAG_RENDARIO_PRIVATEDATA_XML = (TiffTag)34683;

        /// <summary>
        /// Each tag has variable read and write counts (-1), ASCII type, the custom field bit 65,
        /// and OkToChange with no passed count.
        /// </summary>
        static readonly TiffFieldInfo[] tiffFieldInfo = new TiffFieldInfo[]
        {
            new TiffFieldInfo((TiffTag)TIFFTAG_RENDARIO_PRIVATEDATA_XL, -1, -1, TiffType.ASCII, 65, true, false, "RendarioPrivateDataXL"),
            new TiffFieldInfo((TiffTag)TIFFTAG_RENDARIO_PRIVATEDATA_XP, -1, -1, TiffType.ASCII, 65, true, false, "RendarioPrivateDataXP"),
            new TiffFieldInfo((TiffTag)TIFFTAG_RENDARIO_PRIVATEDATA_XT, -1, -1, TiffType.ASCII, 65, true, false, "RendarioPrivateDataXT"),
            new TiffFieldInfo((TiffTag)TIFFTAG_RENDARIO_PRIVATEDATA_XML, -1, -1, TiffType.ASCII, 65, true, false, "RendarioPrivateDataXML"),
        };

        // Keep a local reference to the auto-converted function pointer, so that it
        // does not go out of scope and gets picked up by the Garbage Collector.
        Tiff.TiffExtendProc parentExtender;

        public RendarioTiffTagExtender()
        {
            InjectTiffTagExtender();
        }

        /// <summary>
        /// Merges the private data tags into the field info of the image,
        /// as advised by https://stackoverflow.com/questions/16638860/get-c-sharp-function-pointer/16639083#16639083
        /// </summary>
        /// <param name="tif"></param>
        public void TagExtenderCallback(Tiff tif)
        {
            // There are other places in the code where the fields are manually added using a function called TIFFAccessTagData,
            // But LibTiff.Net does not support any functions like this. Since there are no cases where any of the custom tag's data is
            // required (only the contents of the ASCII tag), there have not been any ill side effects to leaving out this function
            tif.MergeFieldInfo(tiffFieldInfo, tiffFieldInfo.Length);

            // Call the parent extender if one was found same semantic as original repo.
            parentExtender?.Invoke(tif);
        }

        /// <summary>
        ///  Assumes there can only be once instance of the class.
        /// </summary>
        private void InjectTiffTagExtender()
        {
            // Save any parent extender to ensure it gets called.
            parentExtender = Tiff.SetTagExtender(TagExtenderCallback);
        }

        private void RestorePreviousTagExtender()
        {
            // Restore the original one set.
            if (parentExtender != null)
            {
                Tiff.SetTagExtender(parentExtender);
                // Clearing the field makes a second Dispose a no-op.
                parentExtender = null;
            }
        }

        public void Dispose()
        {
            RestorePreviousTagExtender();
        }
    }
}
