using System;
using System.Drawing;
using Rendario.Imaging;
using static Rendario.Imaging.RawImage;
using Maps.Common.Utils;

namespace Maps.Common.LargeImage
{
    /// <summary>
    /// A <see cref="ILargeImage"/> implemented as a wrapper for a single in-memory <see cref="RawImage"/>.
    /// </summary>
    /// <remarks>This class makes use of the <see cref="LargeImageRangeChecker"/> to add additional veiling to reads and writes to </remarks>
    public class LargeRawImage : ILargeImage
    {
	    private RawImage underlyingImage = null;
	    private LargeImageRangeChecker rangeChecker = null;
	    private RIPL ripl = null;
		int cacheWidth, cacheHeight;

		/// <summary>
		/// Creates a <see cref="LargeRawImage"/> from an existing <see cref="RawImage"/>.
		/// </summary>
		/// <param name="underlyingImage">The image to use as the underlying image.</param>
		public LargeRawImage(RawImage underlyingImage)
	    {
		    if (underlyingImage == null)
		    {
			    throw new ArgumentNullException(nameof(underlyingImage));
		    }

		    SetImage(underlyingImage);
			// A wrapped image stays owned by the caller and is not disposed by this instance.
			IsWrapper = true;
	    }

		/// <summary>
		/// Creates a <see cref="LargeRawImage"/> from parameters.
		/// </summary>
		/// <param name="width">The width of the new image.</param>
		/// <param name="height">The height of the new image.</param>
		/// <param name="encoding">The <see cref="Rendario.Imaging.RawImage.Encoding"/> of the new image.</param>
		/// <param name="bitDepth">The bitDepth of the new image.</param>
		public LargeRawImage(int width, int height, Encoding encoding, int bitDepth)
	    {
		    ThorwIfSizeIsBad(width, height, bitDepth);

		    var ri = new RawImage(width, height, encoding, bitDepth, RawImage.Access.ReadWrite);
		    SetImage(ri);
			IsWrapper = false;
	    }

	    /// <summary>
	    /// This rejects buffers whose byte count goes over int.MaxValue or is not positive. The
	    /// count is computed in long, so width times height cannot overflow. For example, 50000 x
	    /// 50000 at 8 bits is 2.5e9, which is rejected. A bit depth below 8 makes the count 0,
	    /// which is also rejected.
	    /// </summary>
	    private void ThorwIfSizeIsBad(int width,int height, int bitDepth)
	    {
		    
			long maxRIPLSize = int.MaxValue;
		    long uwidth = width;
		    long uheight = height;
		    var size = uwidth * uheight * (bitDepth / 8);
			if (size > maxRIPLSize)
			{
				throw new ArgumentOutOfRangeException($"Requested size [{width},{height}] and bitDepth [{bitDepth}] is too big for RawImage, max size is {int.MaxValue}");
			}
			
		    if (size <= 0)
		    {
				throw new ArgumentOutOfRangeException($"Requested size [{width},{height}] is less than or equal to 0.");
			}
	    }

	    private void SetImage(RawImage underlyingImage)
	    {
			this.underlyingImage = underlyingImage;
		    // Width and height are cached at construction, so they stay readable after disposal,
		    // unlike BitDepth and Encoding.
		    this.cacheWidth = underlyingImage.Descriptor.Width;
		    this.cacheHeight = underlyingImage.Descriptor.Height;
			rangeChecker = new LargeImageRangeChecker(this);
		}

	    /// <summary>
	    /// Indicates if this <see cref="LargeRawImage"/> is a simple wrapper for an existing <see cref="RawImage"/>.
	    /// </summary>
		public bool IsWrapper { get; private set; }

		#region Member Functions
		/// <summary>
		/// The RIPL instance is created on first use and released in Dispose.
		/// </summary>
		private RIPL Ripl => ripl ?? (ripl = new RIPL());

		/// <summary>
		/// Gets the width of the image.
		/// </summary>
		/// <value>The width of the image.</value>
		public int Width
	    {
		    get { return cacheWidth; }
	    }

		/// <summary>
		/// Gets the height of the image.
		/// </summary>
		/// <value>The height of the image.</value>
		public int Height
	    {
		    get { return cacheHeight; }
	    }

		/// <summary>
		/// Gets the bit-depth of the underlying image.
		/// </summary>
		/// <value>The bit-depth of the underlying image.</value>
		public int BitDepth
	    {
		    get { ThrowIfDisposed(); return underlyingImage.Descriptor.Bits; }
	    }

		/// <summary>
		/// Gets the encoding of the underlying image.
		/// </summary>
		/// <value>The encoding of the underlying image.</value>
		public Encoding Encoding
	    {
		    get { ThrowIfDisposed(); return underlyingImage.Descriptor.Encoding; }
	    }

		/// <summary>
		/// Returns a <see cref="object" /> representing the underlying image, or its descriptor.
		/// </summary>
		/// <returns>A <see cref="object" /> representing the underlying image, or its descriptor.</returns>
		public object GetUnderlyingObject()
	    {
		    ThrowIfDisposed();
		    return underlyingImage;
		}

		/// <summary>
		/// Retrieves a sub-portion of the underlying image without loading the full image.
		/// </summary>
		/// <param name="x">The X-location of the sub-portion.</param>
		/// <param name="y">The Y-location of the sub-portion.</param>
		/// <param name="width">The width of the sub-portion of the image.</param>
		/// <param name="height">The height of the sub-portion of the image.</param>
		/// <returns>A <see cref="RawImage" /> of sized width and height with encoding.</returns>
		public RawImage GetImageData(int x, int y, int width, int height)
	    {
		    // The public read checks bounds without checking disposal. The Rectangle overload it
		    // calls checks both.
		    rangeChecker.ThrowIfExceedingImageBounds(new Rectangle(x, y, width, height), "x-y-width-height");
		    return GetImageData(new Rectangle(x, y, width, height));
	    }

		/// <summary>
		/// Retrieves a sub-portion of the underlying image without loading the full image.
		/// </summary>
		/// <param name="area">A rectangular region representing the sub-portion of the image
		/// to be returned</param>
		/// <returns>A <see cref="RawImage" /> of sized width and height with encoding.</returns>
		public RawImage GetImageData(Rectangle area)
	    {
		    ThrowIfDisposed();
			rangeChecker.ThrowIfExceedingImageBounds(area, "area");
		    return ImageUtilities.CopySubImage(underlyingImage, area);
		}
		
	    /// <summary>
	    /// Set a subportion of the underlying image data.
	    /// </summary>
	    /// <param name="x">The upper left x value of the target subportion.</param>
	    /// <param name="y">The upper left y value of the target subportion.</param>
	    /// <param name="imageData">The data to be written.</param>
	    /// <exception cref="ArgumentException"><paramref name="imageData"/> does not have the same formatting as underlying image.</exception>
	    /// <exception cref="IndexOutOfRangeException"><paramref name="imageData"/> would exceed the bounds of the underlying image.</exception>
	    public void SetImageData(int x, int y, RawImage imageData)
	    {
		    ThrowIfDisposed();
		    // The format is checked before the bounds, so a mismatched encoding is reported even
		    // when the area fits.
		    ThrowIfInvalidFormat(imageData);
		    rangeChecker.ThrowIfExceedingImageBounds(x, y, imageData.Descriptor.Width, imageData.Descriptor.Height,
		        "imageData at (x,y)");

		    Ripl.Conversions.Paste(underlyingImage, imageData, new Point(x, y));
		}
		
	    /// <summary>
	    /// Gets a preview of the underlying image without loading the whole image.
	    /// </summary>
	    /// <param name="width">The desired width of the preview.</param>
	    /// <returns>The preview of the underlying image scaled to <paramref name="width"/>.</returns>
	    public RawImage GetPreview(int width)
	    {
		    ThrowIfDisposed();
			// A full-width request returns a copy instead of a scaled image, so the caller can
			// always dispose the result.
			if (width == underlyingImage.Descriptor.Width)
		    {
			    return underlyingImage.Clone(RawImage.Access.ReadWrite);
		    }

		    var aspectRatio = (double) Height / (double) Width;
		    // The height is truncated. For example, width 100 for a 3000x2000 image gives 66.
		    var newHeight = (int) (width * aspectRatio);
			
			return Ripl.Geometric.Scale(underlyingImage, new Size(width, newHeight));
	    }
		
	    /// <summary>
	    /// Same as <see cref="Dispose()" />
	    /// </summary>
	    public void Close()
	    {
		    Dispose();
	    }

	    private void ThrowIfInvalidFormat(RawImage image)
	    {
		    if (!LargeImageTypeConversion.AreEqualEncoding(underlyingImage, image))
		    {
			    throw new ArgumentException("Supplied image data has different formatting then large image");
		    }
	    }
		#endregion

		#region IDisposable Support
		private bool disposed = false;

		private void ThrowIfDisposed()
		{
			if (disposed)
			{
				throw new ObjectDisposedException(nameof(LargeRawImage));
			}
		}

		/// <summary>
		/// Disposes this instance
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes this instance
		/// </summary>
		/// <param name="disposing">True: indicates this is being called due to a Dispose() call.
		/// False: indicates this is being called from the finalizer.</param>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					if (ripl != null)
					{
						ripl.Dispose();
						ripl = null;
					}

					// Only images this instance allocated are disposed here.
					if (!IsWrapper)
					{
						underlyingImage.Dispose();
					}
				}
				disposed = true;
			}
		}

		#endregion
	}
}
