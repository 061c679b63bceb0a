using System;
using System.Windows.Media;
using BitMiracle.LibTiff.Classic;

namespace Maps.Common.Utils
{
    public static class TiffExtensions
    {
        /// <summary>
        /// These getters index the result of GetField without a null check, so reading a tag that
        /// is not set throws. Only Compression falls back to a default.
        /// </summary>
        public static int BitsPerSample(this Tiff image)
        {
            return image.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt();
        }

        public static void SetBitsPerSample(this Tiff image, int bitsPerSample)
        {
            image.SetField(TiffTag.BITSPERSAMPLE, bitsPerSample);
        }

        public static int SamplesPerPixel(this Tiff image)
        {
            return image.GetField(TiffTag.SAMPLESPERPIXEL)[0].ToInt();
        }

        public static void SetSamplesPerPixel(this Tiff image, int samplesPerPixel)
        {
            image.SetField(TiffTag.SAMPLESPERPIXEL, samplesPerPixel);
        }

        public static int Width(this Tiff image)
        {
            return image.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
        }

        public static void SetWidth(this Tiff image, int width)
        {
            image.SetField(TiffTag.IMAGEWIDTH, width);
        }

        public static int Height(this Tiff image)
        {
            return image.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
        }

        public static void SetHeight(this Tiff image, int height)
        {
            image.SetField(TiffTag.IMAGELENGTH, height);
        }

        public static int TileWidth(this Tiff image)
        {
            return image.GetField(TiffTag.TILEWIDTH)[0].ToInt();
        }

        public static void SetTileWidth(this Tiff image, int tileWidth)
        {
            image.SetField(TiffTag.TILEWIDTH, tileWidth);
        }

        public static int TileHeight(this Tiff image)
        {
            return image.GetField(TiffTag.TILELENGTH)[0].ToInt();
        }

        public static void SetTileHeight(this Tiff image, int tileHeight)
        {
            image.SetField(TiffTag.TILELENGTH, tileHeight);
        }

        public static Compression Compression(this Tiff image)
        {
            FieldValue[] field = image.GetField(TiffTag.COMPRESSION);
            // An absent COMPRESSION tag is read as NONE, which is TIFF's default.
            return (field != null) ? (Compression)field[0].ToInt() : BitMiracle.LibTiff.Classic.Compression.NONE;
        }

        public static void SetCompression(this Tiff image, Compression compression)
        {
            image.SetField(TiffTag.COMPRESSION, compression);
        }

        public static int RowsPerStrip(this Tiff image)
        {
            return image.GetField(TiffTag.ROWSPERSTRIP)[0].ToInt();
        }

        public static void SetRowsPerStrip(this Tiff image, int rowsPerStrip)
        {
            image.SetField(TiffTag.ROWSPERSTRIP, rowsPerStrip);
        }

        public static int HorizontalResolution(this Tiff image)
        {
            return image.GetField(TiffTag.XRESOLUTION)[0].ToInt();
        }

        public static void SetHorizontalResolution(this Tiff image, int resolution)
        {
            image.SetField(TiffTag.XRESOLUTION, resolution);
        }

        public static int VerticalResolution(this Tiff image)
        {
            return image.GetField(TiffTag.YRESOLUTION)[0].ToInt();
        }

        public static void SetVerticalResolution(this Tiff image, int resolution)
        {
            image.SetField(TiffTag.YRESOLUTION, resolution);
        }

        public static int TileColumns(this Tiff image)
        {
            // Ceiling division: a width of 1000 with 256-wide tiles gives (1000 + 255) / 256 = 4
            // columns.
            return (image.Width() + (image.TileWidth() - 1)) / image.TileWidth();
        }

        public static int TileRows(this Tiff image)
        {
            // 12 tiles over 4 columns gives 3 rows. This assumes a single plane, because
            // NumberOfTiles counts the tiles of every plane.
            return image.NumberOfTiles() / image.TileColumns();
        }

        public static int Stride(this Tiff image)
        {
            // Bytes per row with no padding. A width of 1000 with 3 samples of 16 bits gives 6000.
            return image.Width() * image.SamplesPerPixel() * image.BitsPerSample() / 8;
        }

        /// <summary>
        /// Only 1, 3 or 4 samples at 8 or 16 bits are mapped, and any other layout throws. It is
        /// the inverse of SetPixelFormat, so each format set there reads back unchanged.
        /// </summary>
        public static PixelFormat PixelFormat(this Tiff image)
        {
            int samplesPerPixel = image.SamplesPerPixel();
            int bitsPerSample = image.BitsPerSample();

            if (samplesPerPixel == 1)
            {
                if (bitsPerSample == 8)
                {
                    return PixelFormats.Gray8;
                }
                else if (bitsPerSample == 16)
                {
                    return PixelFormats.Gray16;
                }
            }
            else if (samplesPerPixel == 3)
            {
                if (bitsPerSample == 8)
                {
                    return PixelFormats.Rgb24;
                }
                else if (bitsPerSample == 16)
                {
                    return PixelFormats.Rgb48;
                }
            }
            else if (samplesPerPixel == 4)
            {
                if (bitsPerSample == 8)
                {
                    return PixelFormats.Bgra32;
                }
                else if (bitsPerSample == 16)
                {
                    return PixelFormats.Rgba64;
                }
            }

            throw new NotSupportedException();
        }

        // https://libtiff.gitlab.io/libtiff/raw-contig.html
        // libtiff Supported photometrics:
        // PHOTOMETRIC_MINISWHITE or PHOTOMETRIC_MINISBLACK photometrics with a single channel and 1, 2, 4, 8, 12, 16, 24 or 32 bits per sample.
        // PHOTOMETRIC_RGB with 3 or more samples per pixel and 8, 12, or 16 bits per sample.
        // PHOTOMETRIC_YCBCR with 3 or more samples per pixel and 8 bits per sample.
        // PHOTOMETRIC_CIELAB with 3 or more samples per pixel and 8 or 16 bits per sample.
        //
        // Dotnet PixelFormat support
        // https://docs.microsoft.com/en-us/dotnet/framework/wpf/graphics-multimedia/imaging-pixel-formats

        // Bits Per Sample : Samples Per Pixel
        // 1 - 32          : 1
        // 8, 16           : 3
        // 8, 16           : 4  (Note this is the same as the 2 line below, it's just an addition for clarity becasuse it doesn't make much sense to me;
        //                  in other words, if the sample count is four, that means there are no more than four channels, so the fourth is assumed to be either BGR or alpha.

        // This hard codes that we have exactly what we expect. Ignoring in detail checks not made to ensure they are true.
        public static void SetPixelFormat(this Tiff image, PixelFormat pixelFormat)
        {
            if (pixelFormat == PixelFormats.Gray8)
            {
                image.SetSamplesPerPixel(1);
                image.SetBitsPerSample(8);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
            }
            else if (pixelFormat == PixelFormats.Gray16)
            {
                image.SetSamplesPerPixel(1);
                image.SetBitsPerSample(16);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
            }
            else if (pixelFormat == PixelFormats.Rgb24)
            {
                image.SetSamplesPerPixel(3);
                image.SetBitsPerSample(8);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            else if (pixelFormat == PixelFormats.Rgb48)
            {
                image.SetSamplesPerPixel(3);
                image.SetBitsPerSample(16);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            else if (pixelFormat == PixelFormats.Bgra32)
            {
                image.SetSamplesPerPixel(4);
                image.SetBitsPerSample(8);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            else if (pixelFormat == PixelFormats.Rgba64)
            {
                image.SetSamplesPerPixel(4);
                image.SetBitsPerSample(16);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        ///  Abstraction to check to see if the image is stored
        ///  as raw or has compression enabled.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="stripNumber"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static int ReadStrip(this Tiff image, int stripNumber, byte[] buffer, int offset)
        {
            // Reads at most buffer.Length - offset bytes, so offset must not exceed the buffer
            // length. The count read is returned.
            var compression = image.Compression();

            if (compression == BitMiracle.LibTiff.Classic.Compression.NONE && !image.IsByteSwapped())
            {
                // With no compression and native byte order the stored bytes are the pixels, so
                // the raw read needs no decoding.
                return image.ReadRawStrip(stripNumber, buffer, offset, buffer.Length - offset);
            }
            else
            {
                return image.ReadEncodedStrip(stripNumber, buffer, offset, buffer.Length - offset);
            }
        }
    }
}
