using System;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using Rendario.Imaging;

namespace Maps.Common.LargeImage
{

    /// <summary>
    /// Interface for any type of large image implementation (OME Images, TIFF interleaved, TIFF raw data, TIFF zoom pyramid).
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1040:AvoidEmptyInterfaces")]
    public interface ILargeImage : IDisposable
    {
        /// <summary>
        /// Width of the large image in pixels.
        /// </summary>
        int Width { get; }
        /// <summary>
        /// Height of the large image in pixels.
        /// </summary>
        int Height { get; }
        
        /// <summary>
        /// Number of bits per pixel. Typically 8, 16 or 30.
        /// </summary>
        int BitDepth { get; }
        
        /// <summary>
        /// Encoding of the large image. Typically unsigned integer (also called 'Scalar')
        /// Note that 30-bit really means: 30 bit + 1 bit are combined in one 32 bits long integers.
        /// </summary>
        RawImage.Encoding Encoding { get; }
        
        /// <summary>
        /// Can return .OME.Tiff for OME Tiff images, or e.g. 'Tiff' for others.
        /// </summary>
        /// <returns>Can return 'null'</returns>
        object GetUnderlyingObject(); 

        /// <summary>
        /// Returns pixel data as managed memory.
        /// </summary>
        /// <param name="x">The x-coordinat of the upper left corner of the sub image. In range [0; Width[.</param>
        /// <param name="y">The y-coordinate of the upper left corner of the sub image. In range [0; Height[.</param>
        /// <param name="width">Width of the sub image in pixels. x+width &lt;= Width.</param>
        /// <param name="height">Height of the sub image in pixels. y+height &lt;= Height.</param>
        /// <returns>New RawImage(). The size is width * height.</returns>
        RawImage GetImageData(int x, int y, int width, int height);

        /// <summary>
        /// Returns pixel data as managed memory.
        /// </summary>
        /// <param name="area">Defines the left, upper, width and height as a Rectangle in image pixel coordinates.</param>
        /// <returns>New RawImage(). The size is area.Width * area.Height.</returns>
        RawImage GetImageData(Rectangle area);
        
        /// <summary>
        /// Writes a sub image into the large image. The actual result depends on the interpretation of 'x' and 'y'.
        /// </summary>
        /// <param name="x">The x-coordinat of the upper left corner of the sub image. In range [0; Width[.</param>
        /// <param name="y">The y-coordinate of the upper left corner of the sub image. In range [0; Height[.</param>
        /// <param name="subImage">Must have the exact Encoding, BitDepth, and Size as the largeImage.</param>
        void SetImageData(int x, int y, RawImage subImage);
        
        /// <summary>
        /// Returns an image representation that has the given pixel size in x-direction. The other size (y-direction)
        /// is determined through the aspect ratio of the whole image.
        /// </summary>
        /// <param name="width">Width of the preview in pixels</param>
        /// <returns></returns>
        RawImage GetPreview(int width);
        
        /// <summary>Close this large image, flushing all data necessary for later functions.</summary>
        /// <remarks>
        /// For file and image stitching, the status 'closed' must be written into the file. It also must
        /// then be ensured that it really hits the disk.
        /// It is an error to call e.g. SetImageData after that.
        /// </remarks>
        void Close();
    }

    /// <summary>
    /// Factory interface for ILargeImage implementations that create new images.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1040:AvoidEmptyInterfaces")]
    public interface ILargeImageFactory
    {
        /// <summary>
        /// Creates a new large image file
        /// </summary>
        /// <param name="imageSize">Size of image to create</param>
        /// <param name="encoding">Encoding of new image</param>
        /// <param name="bitDepth">Bit depth of new image</param>
        /// <returns>The large image</returns>
        ILargeImage Create(Size imageSize, RawImage.Encoding encoding, int bitDepth);
    }
}
