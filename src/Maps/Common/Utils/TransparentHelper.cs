/*
 * Converts 8-bit or 16-bit raw grayscale RawImages into new 32-bit Ptg images, one row at a time.
 * Each row is copied from the source accessor into a managed buffer. Every pixel is windowed
 * between a normalized min and max and stretched to the full range, and four bytes per pixel are
 * copied back into the destination row. The MakeTransparent overloads pass that value through a
 * TransparentColor's channel multipliers and optional inversion and add a chosen alpha; the two
 * shorter overloads only supply defaults and call the one taking an explicit alpha. MakeMinMax
 * writes the windowed value to three bytes with an opaque alpha. Any other encoding or bit depth
 * raises ArgumentException.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Rendario.Imaging;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Provides methods for making a grayscale image transparent.
    /// </summary>
    public class TransparentHelper
    {
        /// <summary>
        /// True for Raw encoding at 8 bits per pixel; together with Is16BitGray it picks which loop
        /// runs, and a Raw image of any other depth is rejected by both public methods.
        /// </summary>
        private bool Is8BitGray(RawImage image)
        {
            return ((image.Descriptor.Encoding == RawImage.Encoding.Raw) && (image.Descriptor.Bits == 8));
        }

        private bool Is16BitGray(RawImage image)
        {
            return ((image.Descriptor.Encoding == RawImage.Encoding.Raw) && (image.Descriptor.Bits == 16));
        }

        /// <summary>
        /// Converts a grayscale image to an input defined TransparentColor and PTG image, taking the normalized minimum and maximum into consideration.
        /// </summary>
        /// <param name="grayScaleImage">the input image itself</param>
		/// <param name="transparentColor">the transparent color</param>
		/// <param name="normalizedMin">the normalized minimum to optimize the visibility</param>
		/// <param name="normalizedMax">the normalized maximum to optimize the visibility</param>
		/// <returns>a transparent color and PTG image</returns>
		public RawImage MakeTransparent(RawImage grayScaleImage, TransparentColor transparentColor, float normalizedMin, float normalizedMax)
        {
            // Takes the color's own Alpha as the alpha byte written to every output pixel.
            return MakeTransparent(grayScaleImage, transparentColor, transparentColor.Alpha, normalizedMin, normalizedMax);
        }

        /// <summary>
		/// Converts a grayscale image to a transparent color and PTG image using the input defined color and alpha, taking the normalized minimum and maximum into consideration.
		/// </summary>
		/// <param name="grayScaleImage">the input image iteself</param>
		/// <param name="transparentColor">the transparent color</param>
		/// <param name="alpha">the alpha value</param>
		/// <param name="normalizedMin">the normalized minimum to optimize the visibility</param>
		/// <param name="normalizedMax">the normalized maximum to optimize the visibility</param>
		/// <returns>a transparent color and PTG image</returns>
		public RawImage MakeTransparent(RawImage grayScaleImage, TransparentColor transparentColor, byte alpha, float normalizedMin, float normalizedMax)
        {
            // The check runs before the output image is allocated, so rejected input creates
            // nothing.
            if (!Is8BitGray(grayScaleImage) && !Is16BitGray(grayScaleImage))
                throw new ArgumentException("Not a grayscale image");

            // Color settings are read once into locals so the per-pixel loops below only use plain
            // values.
            bool hasRed = transparentColor.HasRed;
            bool hasGreen = transparentColor.HasGreen;
            bool hasBlue = transparentColor.HasBlue;
            byte redMultiplier = transparentColor.RedMultiplierInt;
            byte greenMultiplier = transparentColor.GreenMultiplierInt;
            byte blueMultiplier = transparentColor.BlueMultiplierInt;
            bool invert = transparentColor.Invert;

            int width = grayScaleImage.Descriptor.Width;
            int height = grayScaleImage.Descriptor.Height;
            // The result has the same width and height as the source and 32 bits per pixel,
            // matching the four bytes written per pixel below.
            RawImage transparentImg = new RawImage(width, height, RawImage.Encoding.Ptg,32, RawImage.Access.WriteOnly);

            if (Is8BitGray(grayScaleImage))
            {
                // The normalized bounds are scaled to the 8-bit range and truncated, so 0.2 and
                // 0.8 give min 51 and max 204.
                byte min = (byte)(255f * normalizedMin);
                byte max = (byte)(255f * normalizedMax);

                // The source holds one byte per pixel and the destination four, so a row of width
                // 100 copies 100 bytes in and 400 bytes out.
                int widthBytes = width;
                int widthBytesDst = 4 * width;

                int strideSrc = grayScaleImage.Descriptor.StrideY;
                int strideDst = transparentImg.Descriptor.StrideY;

                // Buffers are sized to the full stride, but only the used row width is copied each
                // time, so source row padding is never read.
                byte[] rowSrc = new byte[strideSrc];
                byte[] rowDst = new byte[strideDst];

                var srcReadAccessor = grayScaleImage.GetReadAccess<byte>();
                var dstWriteAccessor = transparentImg.GetWriteAccess<Color>();

                // Each address starts at its image's offset and advances by that image's own
                // stride after every row, so source and destination may pad rows differently.
                int adress1 = grayScaleImage.Descriptor.Offset;
                int adress4 = transparentImg.Descriptor.Offset;

                for (int rowsProcessed = 0; rowsProcessed < height; ++rowsProcessed)
                {
                    IntPtr ptrSrc = srcReadAccessor.Ptr(adress1);
                    IntPtr ptrDst = dstWriteAccessor.Ptr(adress4);
                    Marshal.Copy(ptrSrc, rowSrc, 0, widthBytes);
                    int curDst = 0;
                    for (int curSrc = 0; curSrc < widthBytes; ++curSrc)
                    {
                        byte val = rowSrc[curSrc];

                        // Values at or below min become 0 and values at or above max become 255;
                        // between them the value is stretched linearly, so with min 51 and max 204
                        // a value of 127 becomes 255*76/153, truncated to 126.
                        if (val <= min)
                            val = 0;
                        else if (val >= max)
                            val = 255;
                        else
                        {
                            int v = max - min;
                            if (v == 0) v = 1;
                            val = (byte)((255 * (val - min)) / v);
                        }

                        // Each enabled channel scales the stretched value by its multiplier over
                        // 255, so 126 with multiplier 200 gives 98; a disabled channel is 0 before
                        // inversion.
                        byte red = (byte)(hasRed ? (val * redMultiplier) / 255 : 0);
                        byte green = (byte)(hasGreen ? (val * greenMultiplier) / 255 : 0);
                        byte blue = (byte)(hasBlue ? (val * blueMultiplier) / 255 : 0);

                        // Inversion comes after the multipliers, so a disabled channel becomes 255
                        // and the example value 98 becomes 157.
                        if (invert)
                        {
                            red = (byte)(255 - red);
                            green = (byte)(255 - green);
                            blue = (byte)(255 - blue);
                        }

                        // Bytes go into the buffer in red, green, blue, alpha order, and every
                        // pixel gets the same alpha.
                        rowDst[curDst] = red;
                        rowDst[curDst + 1] = green;
                        rowDst[curDst + 2] = blue;
                        rowDst[curDst + 3] = (byte)alpha;
                        curDst += 4;
                    }
                    // Only 4*width bytes are written back, so any destination padding past the
                    // last pixel is left as it was.
                    Marshal.Copy(rowDst, 0, ptrDst, widthBytesDst);
                    adress1 += strideSrc;
                    adress4 += strideDst;
                }
            }
            else
            {
                // Scaled to the 16-bit range, so 0.25 and 0.75 give 16383 and 49151 after
                // truncation.
                ushort min = (ushort)(65535f * normalizedMin);
                ushort max = (ushort)(65535f * normalizedMax);

                // Two source bytes per pixel, so the loop below steps by 2 while the destination
                // still advances by 4.
                int widthBytes = 2 * width;
                int widthBytesDst = 4 * width;

                int strideSrc = grayScaleImage.Descriptor.StrideY;
                int strideDst = transparentImg.Descriptor.StrideY;

                byte[] rowSrc = new byte[strideSrc];
                byte[] rowDst = new byte[strideDst];

                var srcReadAccessor = grayScaleImage.GetReadAccess<ushort>();
                var dstWriteAccessor = transparentImg.GetWriteAccess<Color>();

                int adress1 = grayScaleImage.Descriptor.Offset;
                int adress4 = transparentImg.Descriptor.Offset;

                for (int rowsProcessed = 0; rowsProcessed < height; ++rowsProcessed)
                {
                    IntPtr ptrSrc = srcReadAccessor.Ptr(adress1);
                    IntPtr ptrDst = dstWriteAccessor.Ptr(adress4);
                    Marshal.Copy(ptrSrc, rowSrc, 0, widthBytes);
                    int curDst = 0;
                    for (int curSrc = 0; curSrc < widthBytes; curSrc += 2)
                    {
                        // The first byte is taken as the low byte and the second as the high byte,
                        // i.e. little-endian samples.
                        ushort val = (ushort)(rowSrc[curSrc] + 256 * rowSrc[curSrc + 1]);

                        // Same windowing as the 8-bit case on the 16-bit scale: with min 16383 and
                        // max 49151, a value of 32767 maps to 65535*16384/32768, truncated to
                        // 32767.
                        if (val <= min)
                            val = 0;
                        else if (val >= max)
                            val = 65535;
                        else
                        {
                            int v = max - min;
                            if (v == 0) v = 1;
                            // The product is computed as a long, since 65535 times up to 65535
                            // can exceed the int limit.
                            val = (ushort)((65535L * (val - min)) / v);
                        }

                        // Dividing by 65535 brings the 16-bit value straight down to a byte, so
                        // 32767 with multiplier 255 gives 127; the product of a ushort and a byte
                        // multiplier stays within int.
                        byte red = (byte)(hasRed ? (val * redMultiplier) / 65535 : 0);
                        byte green = (byte)(hasGreen ? (val * greenMultiplier) / 65535 : 0);
                        byte blue = (byte)(hasBlue ? (val * blueMultiplier) / 65535 : 0);

                        if (invert)
                        {
                            red = (byte)(255 - red);
                            green = (byte)(255 - green);
                            blue = (byte)(255 - blue);
                        }

                        rowDst[curDst] = red;
                        rowDst[curDst + 1] = green;
                        rowDst[curDst + 2] = blue;
                        rowDst[curDst + 3] = (byte)alpha;
                        curDst += 4;
                    }
                    Marshal.Copy(rowDst, 0, ptrDst, widthBytesDst);
                    adress1 += strideSrc;
                    adress4 += strideDst;
                }
            }

            // The source is only read through its read accessor; the caller receives the newly
            // allocated image.
            return transparentImg;
        }

        /// <summary>
        /// Converts a grayscale image to a transparent grayscale PTG image using the input defined alpha, taking the normalized minimum and maximum into consideration.
        /// </summary>
        /// <param name="grayScaleImage">the input image itself</param>
		/// <param name="alpha">the alpha value</param>
		/// <param name="normalizedMin">the normalized minimum to optimize the visibility</param>
		/// <param name="normalizedMax">the normalized maximum to optimize the visibility</param>
		/// <returns>a transparent grayscale PTG image</returns>
		public RawImage MakeTransparent(RawImage grayScaleImage, byte alpha, float normalizedMin, float normalizedMax)
        {
            // Builds a TransparentColor from alpha scaled to 0..1 and three true flags, and passes
            // the byte alpha itself to the worker overload, so the alpha written is exactly the
            // given byte.
            TransparentColor transparentColor = new TransparentColor("Dummy", alpha / 255.0, true, true, true);

            return MakeTransparent(grayScaleImage, transparentColor, alpha, normalizedMin, normalizedMax);
        }

        /// <summary>
        /// Converts a grayscale image to a grayscale PTG image, taking the normalized minimum and maximum into consideration.
        /// </summary>
        /// <param name="grayScaleImage">the input image itself</param>
		/// <param name="normalizedMin">the normalized minimum to optimize the visibility</param>
		/// <param name="normalizedMax">the normalized maximum to optimize the visibility</param>
		/// <returns>a grayscale PTG image</returns>
		public RawImage MakeMinMax(RawImage grayScaleImage, float normalizedMin, float normalizedMax)
        {
            // Same grayscale check as MakeTransparent, done before allocating the output.
            if (!Is8BitGray(grayScaleImage) && !Is16BitGray(grayScaleImage))
                throw new ArgumentException("Not a grayscale image");

            int width = grayScaleImage.Descriptor.Width;
            int height = grayScaleImage.Descriptor.Height;
            // Same 32-bit Ptg layout as MakeTransparent, but the three color bytes carry the
            // windowed gray value and alpha is fixed.
            RawImage grayImg = new RawImage(width, height, RawImage.Encoding.Ptg, 32, RawImage.Access.WriteOnly);

            if (Is8BitGray(grayScaleImage))
            {
                byte min = (byte)(255f * normalizedMin);
                byte max = (byte)(255f * normalizedMax);

                int widthBytes = width;
                int widthBytesDst = 4 * width;

                int strideSrc = grayScaleImage.Descriptor.StrideY;
                int strideDst = grayImg.Descriptor.StrideY;

                byte[] rowSrc = new byte[strideSrc];
                byte[] rowDst = new byte[strideDst];

                var srcReadAccessor = grayScaleImage.GetReadAccess<byte>();
                var dstWriteAccessor = grayImg.GetWriteAccess<Color>();

                int adress1 = grayScaleImage.Descriptor.Offset;
                int adress4 = grayImg.Descriptor.Offset;
                for (int rowsProcessed = 0; rowsProcessed < height; ++rowsProcessed)
                {
                    IntPtr ptrSrc = srcReadAccessor.Ptr(adress1);
                    IntPtr ptrDst = dstWriteAccessor.Ptr(adress4);
                    Marshal.Copy(ptrSrc, rowSrc, 0, widthBytes);
                    int curDst = 0;
                    for (int curSrc = 0; curSrc < widthBytes; ++curSrc)
                    {
                        byte val = rowSrc[curSrc];

                        // The division below only runs when min < val < max, which needs max to
                        // exceed min by at least 2, so its divisor is never zero.
                        if (val <= min)
                            val = 0;
                        else if (val >= max)
                            val = 255;
                        else
                        {
                            val = (byte)((255 * (val - min)) / (max - min));
                        }

                        // The gray value is copied into all three color bytes, and alpha 255 makes
                        // every pixel fully opaque.
                        rowDst[curDst] = val;
                        rowDst[curDst + 1] = val;
                        rowDst[curDst + 2] = val;
                        rowDst[curDst + 3] = 255;
                        curDst += 4;
                    }
                    Marshal.Copy(rowDst, 0, ptrDst, widthBytesDst);
                    adress1 += strideSrc;
                    adress4 += strideDst;
                }
            }
            else
            {
                // Bounds are scaled to 16 bits as in MakeTransparent, e.g. 0.5 gives 32767.
                ushort min = (ushort)(65535f * normalizedMin);
                ushort max = (ushort)(65535f * normalizedMax);

                int widthBytes = 2 * width;
                int widthBytesDst = 4 * width;

                int strideSrc = grayScaleImage.Descriptor.StrideY;
                int strideDst = grayImg.Descriptor.StrideY;

                byte[] rowSrc = new byte[strideSrc];
                byte[] rowDst = new byte[strideDst];

                RawImage.ReadAccessor<ushort>
                       srcReadAccessor = grayScaleImage.GetReadAccess<ushort>();
                RawImage.WriteAccessor<Color>
                       dstWriteAccessor = grayImg.GetWriteAccess<Color>();

                int adress1 = grayScaleImage.Descriptor.Offset;
                int adress4 = grayImg.Descriptor.Offset;
                for (int rowsProcessed = 0; rowsProcessed < height; ++rowsProcessed)
                {
                    IntPtr ptrSrc = srcReadAccessor.Ptr(adress1);
                    IntPtr ptrDst = dstWriteAccessor.Ptr(adress4);
                    Marshal.Copy(ptrSrc, rowSrc, 0, widthBytes);
                    int curDst = 0;
                    for (int curSrc = 0; curSrc < widthBytes; curSrc += 2)
                    {
                        // Little-endian sample: the low byte comes first.
                        ushort val = (ushort)(rowSrc[curSrc] + 256 * rowSrc[curSrc + 1]);

                        // Inside the window the value is scaled straight to 0..255 rather than
                        // 0..65535, while the clamped ends stay 0 and 65535.
                        if (val <= min)
                            val = 0;
                        else if (val >= max)
                            val = 65535;
                        else
                        {
                            val = (byte)((255 * (val - min)) / (max - min));
                        }

                        // The byte cast keeps the low eight bits, so the clamp value 65535 becomes
                        // 255, and every in-window result already fits in a byte.
                        rowDst[curDst] = (byte)val;
                        rowDst[curDst + 1] = (byte)val;
                        rowDst[curDst + 2] = (byte)val;
                        rowDst[curDst + 3] = 255;
                        curDst += 4;
                    }
                    // As in the other loops, only the pixel bytes of the row are written back
                    // before both addresses move on by their strides.
                    Marshal.Copy(rowDst, 0, ptrDst, widthBytesDst);
                    adress1 += strideSrc;
                    adress4 += strideDst;
                }
            }

            return grayImg;
        }
    }
}
