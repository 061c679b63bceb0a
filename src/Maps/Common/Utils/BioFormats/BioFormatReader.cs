// Stand-in for the bridge to Bio-Formats, a Java library that no registry serves. It reads no
// format: CanRead answers false, so ImageFileHelper uses its own readers. It lives beside
// ReaderImageInformation, which it would return, rather than in stubs/.
using System;

namespace Maps.Common.Utils.BioFormats
{
    public class BioFormatReader : IDisposable
    {
        public int ImportBufferSizeMB { get; set; } = 64;

        public void Initialize()
        {
        }

        public bool CanRead(string filename) => false;

        public void SetImageToRead(string filename)
        {
            throw new NotSupportedException("Bio-Formats is not available to read " + filename);
        }

        public int GetSeriesCount() => 0;

        public ReaderImageInformation GetImageInformation(int series)
        {
            throw new ArgumentOutOfRangeException(nameof(series), "No image is open.");
        }

        /// <summary>Null: no image data can be read.</summary>
        public byte[] ReadImageData(byte[] buffer, int series, int x, int width, int y, int height, int zPlane, int timeFrame, int channel) => null;

        public void Dispose()
        {
        }
    }
}
