/*
 * Translates pixel descriptions between three forms: the RawImage encoding-and-bit-depth pair,
 * GDI+ PixelFormat, and a CLR element type such as byte or float. Each To method throws
 * NotSupportedException for an input it cannot map. The Can and AreCompatible methods run a
 * conversion and turn that exception into false. The mappings cover different sets, so a value
 * accepted by one route may be rejected by another. The ToEncoding methods round-trip with the
 * encoding-based ToPixelFormat and ToPixelType. AreEqualEncoding compares descriptors directly,
 * with no mapping.
 */
using System;
using System.Drawing.Imaging;
using Rendario.Imaging;

namespace Maps.Common.LargeImage
{
    public static class LargeImageTypeConversion
    {
        public static PixelFormat ToPixelFormat( RawImage image )
        {
            return ToPixelFormat( image.Descriptor.Encoding, image.Descriptor.Bits );
        }

        /// <summary>
        /// Known encodings at an unlisted depth fall through to PixelFormat.Undefined instead of
        /// throwing. Only encodings other than E_PACKED, E_FALSECOLOUR and E_RGBx throw. For
        /// example, E_PACKED at 32 bits returns Undefined, and E_FLOAT at any depth throws.
        /// </summary>
        public static PixelFormat ToPixelFormat( RawImage.Encoding encoding, int bitDepth )
        {
            PixelFormat pixelFormat = PixelFormat.Undefined;

            switch ( encoding )
            {
                case RawImage.Encoding.E_PACKED:
                    if ( bitDepth == 1 )
                    {
                        pixelFormat = PixelFormat.Format1bppIndexed;
                    }

                    if ( bitDepth == 8 )
                    {
                        pixelFormat = PixelFormat.Format8bppIndexed;
                    }

                    if ( bitDepth == 16 )
                    {
                        pixelFormat = PixelFormat.Format16bppGrayScale;
                    }

                    break;
                // E_FALSECOLOUR at 32 bits maps to Format32bppRgb, which carries no alpha.
                // Format32bppArgb comes only from E_RGBx.
                case RawImage.Encoding.E_FALSECOLOUR:
                    if ( bitDepth == 24 )
                    {
                        pixelFormat = PixelFormat.Format24bppRgb;
                    }

                    if ( bitDepth == 32 )
                    {
                        pixelFormat = PixelFormat.Format32bppRgb;
                    }

                    break;
                case RawImage.Encoding.E_RGBx:
                    if ( bitDepth == 32 )
                    {
                        pixelFormat = PixelFormat.Format32bppArgb;
                    }

                    break;
                default:
                    throw new NotSupportedException( "Image encoding is not compatible with .NET PixelFormat" );
            }

            return pixelFormat;
        }

        /// <summary>
        /// Covers four types. UInt32 and float, which ToEncoding accepts, throw here because no
        /// PixelFormat is mapped for them.
        /// </summary>
        public static PixelFormat ToPixelFormat( Type pixelType )
        {
            if ( pixelType == typeof( bool ) )
            {
                return PixelFormat.Format1bppIndexed;
            }

            if ( pixelType == typeof( byte ) )
            {
                return PixelFormat.Format8bppIndexed;
            }

            // int stands for 16-bit grayscale here, matching the E_PACKED 16-bit pair that
            // ToEncoding gives int.
            if ( pixelType == typeof( int ) )
            {
                return PixelFormat.Format16bppGrayScale;
            }

            if ( pixelType == typeof( System.Drawing.Color ) )
            {
                return PixelFormat.Format24bppRgb;
            }

            throw new NotSupportedException( "The supplied type does not map on a .NET PixelFormat" );
        }

        /// <summary>
        /// Inverse of ToPixelFormat(Type) for the same four formats. The two 32-bit formats that
        /// ToEncoding(PixelFormat) accepts throw here.
        /// </summary>
        public static Type ToPixelType( PixelFormat pixelFormat )
        {
            switch ( pixelFormat )
            {
                case PixelFormat.Format1bppIndexed:
                    return typeof( bool );
                case PixelFormat.Format8bppIndexed:
                    return typeof( byte );
                case PixelFormat.Format16bppGrayScale:
                    return typeof( int );
                case PixelFormat.Format24bppRgb:
                    return typeof( System.Drawing.Color );
                default:
                    throw new NotSupportedException( "The supplied PixelFormat does not map on a .NET type" );
            }
        }

        public static Type ToPixelType( RawImage image )
        {
            return ToPixelType( image.Descriptor.Encoding, image.Descriptor.Bits );
        }

        /// <summary>
        /// Wider than the PixelFormat route: E_PACKED 32 gives UInt32 and E_FLOAT 32 gives float.
        /// E_RGBx at any depth and E_FALSECOLOUR at 32 bits are not mapped.
        /// </summary>
        public static Type ToPixelType( RawImage.Encoding encoding, int bitDepth )
        {
            Type pixelType = null;

            switch ( encoding )
            {
                case RawImage.Encoding.E_PACKED:
                    if ( bitDepth == 1 )
                    {
                        pixelType = typeof( bool );
                    }

                    if ( bitDepth == 8 )
                    {
                        pixelType = typeof( byte );
                    }

                    if ( bitDepth == 16 )
                    {
                        pixelType = typeof( int );
                    }

                    if ( bitDepth == 32 )
                    {
                        pixelType = typeof( UInt32 );
                    }

                    break;
                case RawImage.Encoding.E_FLOAT:
                    if ( bitDepth == 32 )
                    {
                        pixelType = typeof( float );
                    }

                    break;
                case RawImage.Encoding.E_FALSECOLOUR:
                    if ( bitDepth == 24 )
                    {
                        pixelType = typeof( System.Drawing.Color );
                    }

                    break;
            }

            // The null start value turns every unmatched encoding or depth into
            // NotSupportedException, unlike the Undefined result from ToPixelFormat.
            if ( pixelType == null )
            {
                throw new NotSupportedException( "Unsupported image encoding" );
            }

            return pixelType;
        }

        /// <summary>
        /// Types are compared by exact identity, so typeof(int?) or typeof(short) throws, and int
        /// means 16-bit packed, not 32-bit.
        /// </summary>
        public static void ToEncoding( Type pixelType, out RawImage.Encoding encoding, out int bits )
        {
            encoding = RawImage.Encoding.E_PACKED;
            bits = 0;

            if ( pixelType == typeof( bool ) )
            {
                encoding = RawImage.Encoding.E_PACKED;
                bits = 1;

                return;
            }

            if ( pixelType == typeof( byte ) )
            {
                encoding = RawImage.Encoding.E_PACKED;
                bits = 8;

                return;
            }

            if ( pixelType == typeof( int ) )
            {
                encoding = RawImage.Encoding.E_PACKED;
                bits = 16;

                return;
            }

            // Matches the reverse mapping in ToPixelType: UInt32 goes to E_PACKED 32-bit and float
            // goes to E_FLOAT 32-bit. Keep the two methods in step with each other.
            if ( pixelType == typeof( UInt32 ) )
            {
                encoding = RawImage.Encoding.E_PACKED;
                bits = 32;

                return;
            }

            if ( pixelType == typeof( float ) )
            {
                encoding = RawImage.Encoding.E_FLOAT;
                bits = 32;

                return;
            }

            if ( pixelType == typeof( System.Drawing.Color ) )
            {
                encoding = RawImage.Encoding.E_FALSECOLOUR;
                bits = 24;

                return;
            }

            throw new NotSupportedException( "Unsupported image format" );
        }

        /// <summary>
        /// Format24bppRgb and Format32bppRgb both map to E_FALSECOLOUR and differ only in bits,
        /// while Format32bppArgb gets E_RGBx.
        /// </summary>
        public static void ToEncoding( PixelFormat pixelFormat, out RawImage.Encoding encoding, out int bits )
        {
            encoding = RawImage.Encoding.E_PACKED;
            bits = 0;

            switch ( pixelFormat )
            {
                case PixelFormat.Format1bppIndexed:
                    encoding = RawImage.Encoding.E_PACKED;
                    bits = 1;

                    break;
                case PixelFormat.Format8bppIndexed:
                    encoding = RawImage.Encoding.E_PACKED;
                    bits = 8;

                    break;
                case PixelFormat.Format16bppGrayScale:
                    encoding = RawImage.Encoding.E_PACKED;
                    bits = 16;

                    break;
                case PixelFormat.Format24bppRgb:
                    encoding = RawImage.Encoding.E_FALSECOLOUR;
                    bits = 24;

                    break;
                case PixelFormat.Format32bppArgb:
                    encoding = RawImage.Encoding.E_RGBx;
                    bits = 32;

                    break;
                case PixelFormat.Format32bppRgb:
                    encoding = RawImage.Encoding.E_FALSECOLOUR;
                    bits = 32;

                    break;
                default:
                    throw new NotSupportedException( "Unsupported pixel format" );
            }
        }

        /// <summary>
        /// Only NotSupportedException becomes false. A null image still throws when its Descriptor
        /// is read.
        /// </summary>
        public static bool CanConvertToType( Rendario.Imaging.RawImage image )
        {
            try
            {
                ToPixelType( image );
                return true;
            }
            catch ( NotSupportedException )
            {
                return false;
            }
        }

        /// <summary>
        /// True for exactly four formats: 1bpp indexed, 8bpp indexed, 16bpp grayscale and 24bpp
        /// RGB.
        /// </summary>
        public static bool CanConvertToType( PixelFormat pixelFormat )
        {
            try
            {
                ToPixelType( pixelFormat );
                return true;
            }
            catch ( NotSupportedException )
            {
                return false;
            }
        }

        /// <summary>
        /// True whenever the encoding is E_PACKED, E_FALSECOLOUR or E_RGBx, even at depths where
        /// ToPixelFormat yields Undefined, since no exception is raised there.
        /// </summary>
        public static bool CanConvertToPixelFormat( RawImage image )
        {
            try
            {
                ToPixelFormat( image );
                return true;
            }
            catch ( NotSupportedException )
            {
                return false;
            }
        }

        /// <summary>
        /// True for bool, byte, int and System.Drawing.Color.
        /// </summary>
        public static bool CanConvertToPixelFormat( Type pixelType )
        {
            try
            {
                ToPixelFormat( pixelType );
                return true;
            }
            catch ( NotSupportedException )
            {
                return false;
            }
        }

        /// <summary>
        /// True for six types, including UInt32 and float, though CanConvertToPixelFormat is false
        /// for those two.
        /// </summary>
        public static bool CanConvertToRawImage( Type pixelType )
        {
            try
            {
                Rendario.Imaging.RawImage.Encoding encoding;
                int bits;

                ToEncoding( pixelType, out encoding, out bits );
                return true;
            }
            catch ( NotSupportedException )
            {
                return false;
            }
        }

        /// <summary>
        /// True for six formats, including Format32bppArgb and Format32bppRgb, though
        /// CanConvertToType is false for those two.
        /// </summary>
        public static bool CanConvertToRawImage( PixelFormat pixelFormat )
        {
            try
            {
                Rendario.Imaging.RawImage.Encoding encoding;
                int bits;

                ToEncoding( pixelFormat, out encoding, out bits );
                return true;
            }
            catch ( NotSupportedException )
            {
                return false;
            }
        }

        /// <summary>
        /// Equal only when the image's encoding maps to exactly this type. typeof(int) matches an
        /// E_PACKED 16-bit image, and any type checked against an E_RGBx image gives false.
        /// </summary>
        public static bool AreCompatible( Type pixelType, RawImage image )
        {
            try
            {
                return ToPixelType( image ) == pixelType;
            }
            catch ( NotSupportedException )
            {
                return false;
            }
        }

        /// <summary>
        /// An E_FLOAT image makes ToPixelFormat throw, so the result is false. An E_PACKED 8-bit
        /// image matches Format8bppIndexed.
        /// </summary>
        public static bool AreCompatible( PixelFormat pixelFormat, RawImage image )
        {
            try
            {
                return ToPixelFormat( image ) == pixelFormat;
            }
            catch ( NotSupportedException )
            {
                return false;
            }
        }

        /// <summary>
        /// typeof(System.Drawing.Color) matches Format24bppRgb. Format32bppRgb gives false because
        /// ToPixelType throws for it.
        /// </summary>
        public static bool AreCompatible( Type pixelType, PixelFormat pixelFormat )
        {
            try
            {
                return ToPixelType( pixelFormat ) == pixelType;
            }
            catch ( NotSupportedException )
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the raw descriptor fields and needs no mapping, so it also works for encodings
        /// that the conversion methods reject.
        /// </summary>
        public static bool AreEqualEncoding( RawImage reference, RawImage imageToCheck )
        {
            return reference.Descriptor.Encoding == imageToCheck.Descriptor.Encoding
                && reference.Descriptor.Bits == imageToCheck.Descriptor.Bits;
        }

        /// <summary>
        /// Same test with the reference encoding and bit count supplied directly, for example to
        /// check an image against E_PACKED 8 without a reference image.
        /// </summary>
        public static bool AreEqualEncoding( RawImage.Encoding referenceEncoding, int referenceBits, RawImage imageToCheck )
        {
            return referenceEncoding == imageToCheck.Descriptor.Encoding
                && referenceBits == imageToCheck.Descriptor.Bits;
        }
    }
}
