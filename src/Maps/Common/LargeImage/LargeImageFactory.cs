/*
 * Creates large images through the subclass's CreateNewImage, first turning a GDI+ PixelFormat, a
 * CLR pixel type or a generic type argument into an encoding and bit depth. Every public Create
 * overload funnels into the (size, encoding, bitDepth) one, using
 * LargeImageTypeConversion.ToEncoding. An unsupported format therefore throws
 * NotSupportedException before any image is made.
 */
using Rendario.Imaging;
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Maps.Common.LargeImage
{
    public abstract class LargeImageFactory : ILargeImageFactory
    {
        protected abstract ILargeImage CreateNewImage( Size imageSize,
                                                       RawImage.Encoding encoding,
                                                       int bitDepth );


        public ILargeImage Create( Size imageSize,
                                   RawImage.Encoding encoding,
                                   int bitDepth )
        {
            return CreateNewImage( imageSize, encoding, bitDepth );
        }

        public ILargeImage Create( Size imageSize, PixelFormat pixelFormat )
        {
            RawImage.Encoding encoding;
            int bitDepth;

            LargeImageTypeConversion.ToEncoding( pixelFormat, out encoding, out bitDepth );
            return Create( imageSize, encoding, bitDepth );
        }

        public ILargeImage Create( Size imageSize, Type pixelType )
        {
            RawImage.Encoding encoding;
            int bitDepth;

            LargeImageTypeConversion.ToEncoding( pixelType, out encoding, out bitDepth );
            return Create( imageSize, encoding, bitDepth );
        }

        /// <summary>
        /// For example, Create&lt;bool&gt; resolves to E_PACKED with 1 bit and Create&lt;Color&gt;
        /// to E_FALSECOLOUR with 24 bits.
        /// </summary>
        public ILargeImage Create<TPixel>( Size imageSize ) where TPixel : struct
        {
            Type pixelType = typeof( TPixel );
            return Create( imageSize, pixelType );
        }
    }
}
