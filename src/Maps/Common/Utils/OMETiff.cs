using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BitMiracle.LibTiff.Classic;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Generates an OME compliant image, with all the relevant metadata.
    /// Enabled the injection into the first IFD (at the beginning of the file) of an OME-XML formatted comment block
    /// </summary>
    public class OMETiff
    {
        private readonly Image image;

        // Creates an empty image given the number of channels.
        public OMETiff(int numChannels)
        {
            image = new Image();
            // With one plane per channel in XYCZT order, plane index equals channel index, and
            // SetChannel relies on that.
            image.Pixels.DimensionOrder = "XYCZT";
            image.Pixels.SizeC = numChannels;
            image.Pixels.UpdatePlanes();
        }

        // Loads an image from the file.
        public OMETiff(string filePath)
        {
            image = new Image();
            image.Read(filePath);
        }

        /// <summary>
        /// Each call overwrites the image size and pixel type, so all channel bitmaps must share
        /// dimensions and format. The format must be 8, 16 or 32 bits per pixel.
        /// </summary>
        public void SetChannel(int channelIndex, Color channelColor, BitmapSource channelBitmap)
        {
            image.Pixels.Channels[channelIndex].Color = channelColor;
            image.Pixels.Planes[channelIndex].BitmapSource = channelBitmap;
            image.Pixels.SizeX = channelBitmap.PixelWidth;
            image.Pixels.SizeY = channelBitmap.PixelHeight;
            image.Pixels.Type = PixelFormat2Type(channelBitmap.Format);
        }

        public void SetPhysicalPixelSize(double x, double y, string xUnit, string yUnit)
        {
            image.Pixels.PhysicalSizeX = x;
            image.Pixels.PhysicalSizeY = y;
            image.Pixels.PhysicalSizeXUnit = xUnit;
            image.Pixels.PhysicalSizeYUnit = yUnit;
        }

        // Use if the channels are in non-interleaved ordering. The bitmap source will be lazy loaded.
        public void SetChannel(int channelIndex, Color channelColor)
        {
            image.Pixels.Channels[channelIndex].Color = channelColor;
            image.Pixels.Planes[channelIndex].BitmapSource = null;
        }

        /// <summary>
        /// Size and type come from the Tiff's current directory, so its tags must already be set.
        /// PixelFormat throws for unsupported sample layouts.
        /// </summary>
        public void AppendToTiff(Tiff tiff)
        {
            image.Pixels.SizeX = tiff.Width();
            image.Pixels.SizeY = tiff.Height();
            image.Pixels.Type = PixelFormat2Type(tiff.PixelFormat());

            image.AppendToTiff(tiff);
        }

        public void WriteToFile(string filePath)
        {
            image.Write(filePath);
        }

        /// <summary>
        /// Maps total bits per pixel, not bits per sample. Gray8 gives uint8, Gray16 uint16 and
        /// Bgra32 uint32, while Rgb24 (24) and Rgb48 (48) throw NotSupportedException.
        /// </summary>
        private string PixelFormat2Type(System.Windows.Media.PixelFormat format)
        {
            switch (format.BitsPerPixel)
            {
                case 8: return "uint8";
                case 16: return "uint16";
                case 32: return "uint32";
                default: throw new NotSupportedException(string.Format("PixelFormat {0} not supported", format));
            }
        }
    }
}
