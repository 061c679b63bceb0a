using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace System.Windows.Media.Imaging
{
    /// <summary>
    /// Halves bitmaps by averaging each 2x2 block of source pixels, with the output keeping the
    /// source format and DPI.
    /// </summary>
    public static class WriteableBitmapUtil
    {
        /// <summary>
        /// Expects 8-bit or 16-bit grayscale or color WriteableBitmap
        /// </summary>
        /// <param name="bmp"></param>
        /// <returns></returns>
        public static WriteableBitmap BilinearShrinkHalfSize(WriteableBitmap bmp, bool zeroIsTransparent = false)
        {
            // Integer division, so the pixel size is in whole bytes: 1 selects the 8-bit path, 2, 6
            // and 8 the 16-bit path, and anything else the per-channel path.
            int bytesPerPixel = bmp.Format.BitsPerPixel / 8;
            // Formats of fewer than 8 bits per pixel and the packed 5-5-5 and 5-6-5 formats have no
            // path that averages them.
            if (bytesPerPixel == 0 || bmp.Format == PixelFormats.Bgr555 || bmp.Format == PixelFormats.Bgr565)
            {
                throw new NotSupportedException("Cannot halve a bitmap in format " + bmp.Format + ".");
            }
            // Odd sizes lose their last row or column; a 1-pixel-wide or 1-pixel-high source would
            // give a zero-sized result, which the WriteableBitmap constructor refuses by throwing.
            var res = new WriteableBitmap(bmp.PixelWidth / 2, bmp.PixelHeight / 2,
                bmp.DpiX, bmp.DpiY, bmp.Format, null);
            // Only the destination is locked while the raw back buffer is written; the source
            // buffer is just read.
            res.Lock();
            try {
                unsafe
                {
                    // Each output row starts at a multiple of the destination stride, which may be
                    // padded past the row's pixels.
                    BilinearShrinkHalfSize((byte*)bmp.BackBuffer, (byte*)res.BackBuffer,
                        bmp.PixelWidth, bmp.PixelHeight, bytesPerPixel, bmp.BackBufferStride,
                        res.BackBufferStride, zeroIsTransparent);
                }
            } finally {
                res.Unlock();
            }
            return res;
        }

        /// <summary>
        /// Routes on bytes per pixel only, so a 16-bit single-channel format and any 2-byte format
        /// go to the same 16-bit path, as do the 6- and 8-byte formats of three or four 16-bit
        /// samples.
        /// </summary>
        unsafe private static void BilinearShrinkHalfSize(byte* srcPixels, byte* dstPixels, int widthSource, int heightSource, int pixelSizeBytes, int srcStride, int dstStride, bool zeroIsTransparent = false)
        {
            if(pixelSizeBytes == 1) {
                BilinearShrinkHalfSize8bit(srcPixels, dstPixels, widthSource, heightSource, srcStride, dstStride, zeroIsTransparent);
            } else if(pixelSizeBytes == 2 || pixelSizeBytes == 6 || pixelSizeBytes == 8) {
                BilinearShrinkHalfSize16bit((ushort*)srcPixels, (ushort*)dstPixels, widthSource, heightSource, srcStride, dstStride, pixelSizeBytes / 2, zeroIsTransparent);
            } else {
                BilinearShrinkHalfSizeColor(srcPixels, dstPixels, widthSource, heightSource, pixelSizeBytes, srcStride, dstStride);
            }
        }

        /// <summary>
        /// Reads and writes 16-bit samples, each of a pixel's samples averaged on its own; the source
        /// stride is given in bytes and is halved below to index ushort elements.
        /// </summary>
        unsafe private static void BilinearShrinkHalfSize16bit(ushort* srcPixels, ushort* dstPixels, int widthSource, int heightSource, int srcStride, int dstStride, int samplesPerPixel, bool zeroIsTransparent = false)
        {
            int widthDestination = widthSource / 2;
            int heightDestination = heightSource / 2;
            // For even sizes this is exactly 2.0; for odd sizes it is slightly above 2, e.g. 5/2 =
            // 2.5, so source columns 0, 2 and 5 are used for an output 3 wide.
            float vratio = ((float)widthSource) / widthDestination;
            float hratio = ((float)heightSource) / heightDestination;
            // Equal weights of 0.5 mean the output is the plain mean of the four corners, e.g. 10,
            // 20, 30, 40 gives 25.
            const float c1ratio = 0.5f, c2ratio = 0.5f, r1ratio = 0.5f, r2ratio = 0.5f;
            float xDifWeight, yDifWeight;
            int xSourceCoord = 0;
            int ySourceCoord = 0;
            int x1Coord = 0;
            int y1Coord = 0;
            ushort uc_11 = 0, uc_12 = 0, uc_21 = 0, uc_22 = 0;
            int sourceIndex;
            int destinationIndex = 0;
            // Converts the byte stride to a ushort count, e.g. 1024 bytes gives 512 samples per
            // row.
            int strideUShort = srcStride / 2;

            //Compute pixel values from the source

            //y is the row to write to in the scaled down output
            //x is the column
            for(int y = 0; y < heightDestination; ++y)
            {
                destinationIndex = y * (dstStride / 2);
                for(int x = 0; x < widthDestination * samplesPerPixel; ++x)
                {
                    //Store our four corners
                    xSourceCoord = (int)((x / samplesPerPixel) * vratio);
                    ySourceCoord = (int)((y) * hratio);
                    x1Coord = xSourceCoord + 1;
                    // Clamps the right neighbour to the last column so the read stays inside the
                    // row.
                    if(x1Coord >= widthSource){
                        x1Coord = xSourceCoord;
                    }
                    y1Coord = ySourceCoord + 1;
                    // Clamps the lower neighbour to the last row so the read stays inside the
                    // buffer.
                    if(y1Coord >= heightSource){
                        y1Coord = ySourceCoord;
                    }

                    //Grab the four corners around the destination (x,y) pixel
                    sourceIndex = (ySourceCoord * strideUShort) + xSourceCoord * samplesPerPixel + x % samplesPerPixel;
                    uc_11 = srcPixels[sourceIndex];
                    sourceIndex = (ySourceCoord * strideUShort) + x1Coord * samplesPerPixel + x % samplesPerPixel; //on the last-x, x+1 is off the end
                    uc_12 = srcPixels[sourceIndex];
                    sourceIndex = (y1Coord * strideUShort) + xSourceCoord * samplesPerPixel + x % samplesPerPixel; //y+1 is off the end
                    uc_21 = srcPixels[sourceIndex];
                    sourceIndex = (y1Coord * strideUShort) + x1Coord * samplesPerPixel + x % samplesPerPixel;
                    uc_22 = srcPixels[sourceIndex];

                    // With zeroIsTransparent set, any zero corner makes the output zero, so masked
                    // areas don't bleed into averaged edges.
                    if(zeroIsTransparent) {
                        if(uc_11 == 0 || uc_12 == 0 || uc_21 == 0 || uc_22 == 0) {
                            dstPixels[destinationIndex++] = 0;
                            continue;
                        }
                    }

                    //Interpolate the destination brightness by weighting the four corners by
                    //the relative position of the destination pixel in the source
                    yDifWeight = (c1ratio * uc_11) + (c2ratio * uc_12);
                    xDifWeight = (r1ratio * uc_21) + (r2ratio * uc_22);
                    // The cast truncates, so the mean of 1, 1, 1 and 2 (1.25) becomes 1.
                    dstPixels[destinationIndex++] = (ushort) ((r2ratio * yDifWeight) + (c2ratio * xDifWeight));
                }
            }
        }

        /// <summary>
        /// Same averaging as the 16-bit path, on one byte per pixel, with the stride used directly
        /// as a byte offset.
        /// </summary>
        unsafe private static void BilinearShrinkHalfSize8bit(byte* srcPixels, byte* dstPixels, int widthSource, int heightSource, int srcStride, int dstStride, bool zeroIsTransparent = false)
        {
            int widthDestination = widthSource / 2;
            int heightDestination = heightSource / 2;
            // Even sizes give exactly 2.0; odd sizes give a little more, which skips the
            // occasional source column.
            float vratio = ((float)widthSource) / widthDestination;
            float hratio = ((float)heightSource) / heightDestination;
            const float c1ratio = 0.5f, c2ratio = 0.5f, r1ratio = 0.5f, r2ratio = 0.5f;
            float xDifWeight, yDifWeight;
            int xSourceCoord = 0;
            int ySourceCoord = 0;
            int x1Coord = 0;
            int y1Coord = 0;
            byte uc_11 = 0, uc_12 = 0, uc_21 = 0, uc_22 = 0;
            int sourceIndex;
            int destinationIndex = 0;

            //Compute pixel values from the source

            //y is the row to write to in the scaled down output
            //x is the column
            for(int y = 0; y < heightDestination; ++y)
            {
                destinationIndex = y * dstStride;
                for(int x = 0; x < widthDestination; ++x)
                {
                    //Store our four corners
                    xSourceCoord = (int)((x) * vratio);
                    ySourceCoord = (int)((y) * hratio);
                    x1Coord = xSourceCoord + 1;
                    if(x1Coord >= widthSource){
                        x1Coord = xSourceCoord;
                    }
                    y1Coord = ySourceCoord + 1;
                    if(y1Coord >= heightSource){
                        y1Coord = ySourceCoord;
                    }

                    //Grab the four corners around the destination (x,y) pixel
                    sourceIndex = (ySourceCoord * srcStride) + xSourceCoord;
                    // The post-increment has no effect, because the index is recomputed before
                    // each read.
                    uc_11 = srcPixels[sourceIndex++]; 
                    sourceIndex = (ySourceCoord * srcStride) + x1Coord; //on the last-x, x+1 is off the end
                    uc_12 = srcPixels[sourceIndex++];
                    sourceIndex = (y1Coord * srcStride) + xSourceCoord; //y+1 is off the end
                    uc_21 = srcPixels[sourceIndex++];
                    sourceIndex = (y1Coord * srcStride) + x1Coord;
                    uc_22 = srcPixels[sourceIndex++];

                    if(zeroIsTransparent) {
                        if(uc_11 == 0 || uc_12 == 0 || uc_21 == 0 || uc_22 == 0) {
                            dstPixels[destinationIndex++] = 0;
                            continue;
                        }
                    }

                    //Interpolate the destination brightness by weighting the four corners by
                    //the relative position of the destination pixel in the source
                    yDifWeight = (c1ratio * uc_11) + (c2ratio * uc_12);
                    xDifWeight = (r1ratio * uc_21) + (r2ratio * uc_22);
                    // The result fits in a byte, since a mean of four bytes is at most 255; the
                    // fraction is dropped.
                    dstPixels[destinationIndex++] = (byte) ((r2ratio * yDifWeight) + (c2ratio * xDifWeight));
                }
            }
        }

        /// <summary>
        /// Expects 32 bits per pixel color WriteableBitmap. We ignore the 
        /// red-green-blue-alpha byte ordering and just operate on all 4 bytes independently to compute half-size bilinear shrink.
        /// </summary>
        unsafe private static void BilinearShrinkHalfSizeColor(byte* srcPixels, byte* dstPixels, int widthSource, int heightSource, int pixelSizeBytes, int srcStride, int dstStride)
        {
            // Each channel is averaged on its own; with 3 bytes per pixel the fourth byte is
            // neither read nor written.
            int widthDestination = widthSource / 2;
            int heightDestination = heightSource / 2;
            float vratio = ((float)widthSource) / widthDestination;
            float hratio = ((float)heightSource) / heightDestination;
            const float c1ratio = 0.5f, c2ratio = 0.5f, r1ratio = 0.5f, r2ratio = 0.5f;
            float xDifWeight, yDifWeight;
            int xSourceCoord = 0;
            int ySourceCoord = 0;
            int x1Coord = 0;
            int y1Coord = 0;
            byte uc_11_R = 0, uc_12_R = 0, uc_21_R = 0, uc_22_R = 0;
            byte uc_11_G = 0, uc_12_G = 0, uc_21_G = 0, uc_22_G = 0;
            byte uc_11_B = 0, uc_12_B = 0, uc_21_B = 0, uc_22_B = 0;
            byte uc_11_A = 0, uc_12_A = 0, uc_21_A = 0, uc_22_A = 0;
            int sourceIndex;
            int destinationIndex = 0;

            //Compute pixel values from the source

            //y is the row to write to in the scaled down output
            //x is the column
            for(int y=0; y < heightDestination; ++y) {
                 destinationIndex = y * dstStride;
                 for(int x=0; x < widthDestination; ++x) {
                    //Store our four corners
                    xSourceCoord = (int)((x) * vratio);
                    ySourceCoord = (int)((y) * hratio);
                    x1Coord = xSourceCoord + 1;
                    if(x1Coord >= widthSource){
                        x1Coord = xSourceCoord;
                    }
                    y1Coord = ySourceCoord + 1;
                    if(y1Coord >= heightSource){
                        y1Coord = ySourceCoord;
                    }

                    //Grab the four corners around the destination (x,y) pixel                    
                    sourceIndex = (ySourceCoord * srcStride) + xSourceCoord * pixelSizeBytes;
                    uc_11_R = srcPixels[sourceIndex++]; 
                    uc_11_G = srcPixels[sourceIndex++];
                    uc_11_B = srcPixels[sourceIndex++];
                    // Only the first four bytes of a pixel are sampled; a pixel wider than 4 bytes
                    // still writes four output bytes per pixel.
                    if(pixelSizeBytes > 3) {
                        uc_11_A = srcPixels[sourceIndex++];
                    }                                        

                    sourceIndex = (ySourceCoord * srcStride) + x1Coord * pixelSizeBytes; //on the last-x, x+1 is off the end
                    uc_12_R = srcPixels[sourceIndex++]; 
                    uc_12_G = srcPixels[sourceIndex++];
                    uc_12_B = srcPixels[sourceIndex++];
                    if(pixelSizeBytes > 3) {
                        uc_12_A = srcPixels[sourceIndex++];
                    }

                    sourceIndex = (y1Coord * srcStride) + xSourceCoord * pixelSizeBytes; //y+1 is off the end
                    uc_21_R = srcPixels[sourceIndex++]; 
                    uc_21_G = srcPixels[sourceIndex++];
                    uc_21_B = srcPixels[sourceIndex++];
                    if(pixelSizeBytes > 3) {
                        uc_21_A = srcPixels[sourceIndex++];
                    }

                    sourceIndex = (y1Coord * srcStride) + x1Coord * pixelSizeBytes;
                    uc_22_R = srcPixels[sourceIndex++]; 
                    uc_22_G = srcPixels[sourceIndex++];
                    uc_22_B = srcPixels[sourceIndex++];
                    if(pixelSizeBytes > 3) {
                        uc_22_A = srcPixels[sourceIndex++];
                    }

                    //Interpolate the destination brightness by weighting the four corners by
                    //the relative position of the destination pixel in the source
                    yDifWeight = (c1ratio * uc_11_R) + (c2ratio * uc_12_R);
                    xDifWeight = (r1ratio * uc_21_R) + (r2ratio * uc_22_R);
                    // Output bytes go out in the same order as the input bytes, so the channel
                    // layout of the source format is preserved.
                    dstPixels[destinationIndex++] = (byte) ((r2ratio * yDifWeight) + (c2ratio * xDifWeight));

                    //Green
                    yDifWeight = (c1ratio * uc_11_G) + (c2ratio * uc_12_G);
                    xDifWeight = (r1ratio * uc_21_G) + (r2ratio * uc_22_G);
                    dstPixels[destinationIndex++] = (byte) ((r2ratio * yDifWeight) + (c2ratio * xDifWeight)); 

                    //Blue
                    yDifWeight = (c1ratio * uc_11_B) + (c2ratio * uc_12_B);
                    xDifWeight = (r1ratio * uc_21_B) + (r2ratio * uc_22_B);
                    dstPixels[destinationIndex++] = (byte) ((r2ratio * yDifWeight) + (c2ratio * xDifWeight)); 

                    //Alpha
                    if(pixelSizeBytes > 3) {
                        yDifWeight = (c1ratio * uc_11_A) + (c2ratio * uc_12_A);
                        xDifWeight = (r1ratio * uc_21_A) + (r2ratio * uc_22_A);
                        dstPixels[destinationIndex++] = (byte) ((r2ratio * yDifWeight) + (c2ratio * xDifWeight));
                    }
                }
            }
        }
    }
}
