/*
 * Merges a series of same-sized 8-bit or 16-bit grayscale images, pixel by pixel, into one
 * WriteableBitmap and can save the result as a TIFF. Each image, whether added from a file or as a
 * BitmapSource, goes through AddImagePart. The first image after construction or Reset is copied
 * as it is. Each later image either keeps the larger value per pixel (the smaller one when
 * inverseProjection is set) under Mip, or updates a running mean under Aip. imageCount records how
 * many images have been merged and drives both the first-image copy and the averaging weight.
 * Close releases the file helper and the reusable buffer, and it runs on any failure while adding.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Maps.Common.Properties;

namespace Maps.Common.Utils
{
    public class MipCreator : IDisposable
    {
        /// <summary>
        /// Selects the merge rule that AddImagePart applies to every image after the first.
        /// </summary>
        private readonly ProjectionTechnique technique;
        /// <summary>
        /// With Mip, true keeps the per-pixel minimum instead of the maximum; Aip ignores it.
        /// </summary>
        private readonly bool inverseProjection;
        private WriteableBitmap targetBitmap;
        /// <summary>
        /// Number of images merged since construction or the last Reset. It is the first-image flag
        /// (0) and the weight of the old mean under Aip.
        /// </summary>
        private int imageCount;
        readonly TiffCompressOption tiffCompression;
        private ImageFileHelper imageHelper;
        /// <summary>
        /// Reused by GetImageBuffer for BitmapSource input while the format and size stay the same.
        /// </summary>
        private ImageBuffer auxImageBuffer;

        public MipCreator(bool inverseProjection, ProjectionTechnique technique)
        {
            this.imageHelper = new ImageFileHelper();
            this.inverseProjection = inverseProjection;
            this.technique = technique;
            targetBitmap = null;
            imageCount = 0;
            tiffCompression = TiffCompressOption.None;
            // An optional app-settings value, parsed case-insensitively as a TiffCompressOption
            // name. Any unknown name makes the constructor throw.
            string compressionSetting = ConfigurationManager.AppSettings["TiffCompressOption"];
            if (!String.IsNullOrEmpty(compressionSetting))
            {
                try
                {
                    tiffCompression = (TiffCompressOption)Enum.Parse(typeof(TiffCompressOption), compressionSetting, true);
                }
                catch (Exception ex)
                {
                    throw new Exception("Incorrect tiff compression option '" + compressionSetting + "' used in the application .config file.", ex);
                }
            }
        }

        /// <summary>
        /// Only the count goes back to zero, so the next image overwrites the accumulated pixels
        /// instead of being merged with them.
        /// </summary>
        public void Reset()
        {
            imageCount = 0;
        }

        public void AddImages(List<String> sourceImagePaths)
        {
            foreach (string imagePath in sourceImagePaths)
                AddImage(imagePath);
        }

        /// <summary>
        /// Opens the file and merges it part by part into the target. The target is reallocated
        /// when the width, height or pixel format differs from the current one.
        /// </summary>
        public void AddImage(string sourceImagePath)
        {
            try
            {
                imageHelper.OpenImageFile(sourceImagePath, false);
                if (targetBitmap != null)
                {
                    //Resolution is not updated, since it is irrelevant for the calculation.
                    if ((targetBitmap.PixelWidth != imageHelper.PixelWidth) ||
                         (targetBitmap.PixelHeight != imageHelper.PixelHeight) ||
                        (targetBitmap.Format != imageHelper.PixelFormat))
                    {
                        targetBitmap = null;
                    }

                }
                if (targetBitmap == null)
                {
                    targetBitmap = NewWriteableBitmap(imageHelper.PixelWidth, imageHelper.PixelHeight, imageHelper.PixelFormat);
                }

                // The back buffer is written directly through pointers in AddImagePart, so it
                // stays locked while every part is merged.
                targetBitmap.Lock();
                foreach (var imagePart in imageHelper.GetImageParts())
                {
                    AddImagePart(imagePart);
                }
                targetBitmap.Unlock();

                // Counting comes after all parts, so every part of this image sees the same
                // imageCount.
                imageCount++;
            }
            catch
            {
                this.Close();
                throw;
            }
        }
        /// <summary>
        /// Same merge as AddImage, but with the whole bitmap as a single part at (0,0).
        /// </summary>
        public void AddBitmapSource(BitmapSource bitmapSource)
        {
            try
            {
                if (targetBitmap != null)
                {
                    //Resolution is not updated, since it is irrelevant for the calculation.
                    if ((targetBitmap.PixelWidth != bitmapSource.PixelWidth) ||
                         (targetBitmap.PixelHeight != bitmapSource.PixelHeight) ||
                        (targetBitmap.Format != bitmapSource.Format))
                    {
                        targetBitmap = null;
                    }

                }
                if (targetBitmap == null)
                {
                    targetBitmap = NewWriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.Format);
                }

                targetBitmap.Lock();

                AddImagePart(new ImageFileHelper.ImagePart(new System.Drawing.Rectangle(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight), GetImageBuffer(bitmapSource)));

                targetBitmap.Unlock();

                imageCount++;
            }
            catch
            {
                this.Close();
                throw;
            }
        }

        /// <summary>
        /// Reuses the existing buffer when the format and size match by copying the pixels into it;
        /// otherwise it builds a new buffer from the bitmap. The returned buffer is overwritten by
        /// the next call.
        /// </summary>
        private ImageBuffer GetImageBuffer(BitmapSource bmpSource)
        {
            if (auxImageBuffer == null ||
                auxImageBuffer.Format != bmpSource.Format ||
                auxImageBuffer.Height != bmpSource.PixelHeight ||
                auxImageBuffer.Width != bmpSource.PixelWidth)
            {
                auxImageBuffer = ImageBuffer.FromBitmapSource(bmpSource);
            }
            else
            {
                Int32Rect rect = new Int32Rect(0, 0, bmpSource.PixelWidth, bmpSource.PixelHeight);
                bmpSource.CopyPixels(rect, auxImageBuffer.Buffer, auxImageBuffer.Size, auxImageBuffer.Stride);
            }

            return auxImageBuffer;
        }

        /// <summary>
        /// Returns the live accumulation bitmap itself, which keeps changing with later adds. It is
        /// null before the first image and after Close.
        /// </summary>
        public BitmapSource GetResult()
        {
            return targetBitmap;
        }

        /// <summary>
        /// Creates the folder if needed and writes a single-frame TIFF using the configured
        /// compression. FileMode.Create replaces any existing file. A non-null metadataString is
        /// stored as the TIFF title.
        /// </summary>
        public void SaveToFile(string metadataString, string targetImagePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetImagePath));
            TiffBitmapEncoder encoder = new TiffBitmapEncoder();
            encoder.Compression = tiffCompression;
            BitmapFrame frame;
            if (metadataString != null)
            {
                BitmapMetadata metadata = new BitmapMetadata("tiff");
                metadata.Title = metadataString;

                frame = BitmapFrame.Create(targetBitmap, null, metadata, null);
            }
            else
            {
                frame = BitmapFrame.Create(targetBitmap);
            }
            encoder.Frames.Add(frame);

            using (FileStream stream = new FileStream(targetImagePath, FileMode.Create))
            {
                encoder.Save(stream);
            }
        }
        
        /// <summary>
        /// Safe to call more than once, because each resource is set to null after it is released.
        /// </summary>
        public void Close()
        {
            if (imageHelper != null)
            {
                imageHelper.Dispose();
                imageHelper = null;
            }

            if (auxImageBuffer != null)
            {
                auxImageBuffer.Dispose();
                auxImageBuffer = null;
            }

            targetBitmap = null;
        }

        /// <summary>
        /// Merges one part into the locked back buffer at the part's rectangle offset. Only 8 and
        /// 16 bits per pixel are handled; any other depth throws NotSupportedException.
        /// </summary>
        private unsafe void AddImagePart(ImageFileHelper.ImagePart imagePart)
        {
            int bytesPerPixel;
            int bitsPerPixel = imagePart.ImageBuffer.Format.BitsPerPixel;
            bool imageUint8 = bitsPerPixel == 8;
            switch (bitsPerPixel)
            {
                case 8:
                    bytesPerPixel = 1;
                    break;
                case 16:
                    bytesPerPixel = 2;
                    break;
                default:
                    throw new NotSupportedException();
            }

            int x = imagePart.Rect.X;
            int y = imagePart.Rect.Y;
            int width = imagePart.ImageBuffer.Width;
            int height = imagePart.ImageBuffer.Height;
            byte* targetPixelAddress = (byte*)targetBitmap.BackBuffer.ToPointer();
            int targetStride = targetBitmap.BackBufferStride;
            byte* sourcePixelAddress = (byte*)imagePart.ImageBuffer.Buffer.ToPointer();
            int sourceStride = imagePart.ImageBuffer.Stride;
            bool firstImage = this.imageCount == 0;
            // Fast path: when the part starts at the origin and neither the source nor the target
            // rows are padded, the pixels are contiguous and are walked as one linear run.
            if (y == 0 && x == 0 && targetStride == width * bytesPerPixel && sourceStride == width * bytesPerPixel)
            {

                byte* currentTargetPixelAddress = targetPixelAddress;
                byte* currentSourcePixelAddress = sourcePixelAddress;
                byte* calculationEnd = currentSourcePixelAddress + height * width * bytesPerPixel;

                if (imageUint8)
                {
                    while (currentSourcePixelAddress < calculationEnd)
                    {
                        // The first image is copied outright. Under Mip a pixel is replaced only
                        // when the new value is larger (or smaller when inverted). Under Aip the
                        // first branch is skipped and the else-branch averages.
                        if (firstImage ||
                            ( this.technique == ProjectionTechnique.Mip && 
                                    ((*currentSourcePixelAddress > *currentTargetPixelAddress && !inverseProjection) ||
                                     (*currentSourcePixelAddress < *currentTargetPixelAddress &&  inverseProjection))
                            )
                            )
                        {
                            *currentTargetPixelAddress = *currentSourcePixelAddress;
                        }
                        else if (this.technique == ProjectionTechnique.Aip)
                        {
                            // Running mean with integer division, which truncates: with 2 images
                            // merged, an old value of 10 and a new value of 13 give (20 + 13) / 3
                            // = 11.
                            int avgVal = (*currentTargetPixelAddress * this.imageCount) + *currentSourcePixelAddress;
                            *(currentTargetPixelAddress) = (byte) (avgVal / (this.imageCount + 1));
                        }
                        currentTargetPixelAddress += bytesPerPixel;
                        currentSourcePixelAddress += bytesPerPixel;
                    }
                }
                else
                {
                    // Same rules as the 8-bit loop, reading and writing each pixel as a 16-bit
                    // value.
                    while (currentSourcePixelAddress < calculationEnd)
                    {
                        if (firstImage ||
                            (this.technique == ProjectionTechnique.Mip &&
                                ((*((UInt16*)currentSourcePixelAddress) > *((UInt16*)currentTargetPixelAddress) && !inverseProjection) ||
                                 (*((UInt16*)currentSourcePixelAddress) < *((UInt16*)currentTargetPixelAddress) && inverseProjection))
                            )
                        )
                        {
                            *((UInt16*)currentTargetPixelAddress) = *((UInt16*)currentSourcePixelAddress);
                        }
                        else if (this.technique == ProjectionTechnique.Aip)
                        {
                            // The sum is computed in int, so 65535 times a large imageCount can
                            // exceed int range after roughly 32768 images.
                            int avgVal = (*(UInt16*)(currentTargetPixelAddress) * this.imageCount) + *((UInt16*)currentSourcePixelAddress);
                            *((UInt16*)currentTargetPixelAddress) = (UInt16) (avgVal / (this.imageCount+1));
                        }

                        currentTargetPixelAddress += bytesPerPixel;
                        currentSourcePixelAddress += bytesPerPixel;
                    }
                }
            }
            else
            {
                // General path: every pixel address is computed from the row stride, so padded
                // rows and parts placed at an offset inside the target are handled.
                if (imageUint8)
                {
                    for (int yy = 0; yy < height; yy++)
                    {
                        for (int xx = 0; xx < width; xx++)
                        {
                            byte* currentTargetPixelAddress = targetPixelAddress;
                            byte* currentSourcePixelAddress = sourcePixelAddress;

                            // The target is offset by the part's position; the source starts at
                            // its own origin.
                            currentTargetPixelAddress += (yy + y) * targetStride;
                            currentTargetPixelAddress += (xx + x) * bytesPerPixel;

                            currentSourcePixelAddress += yy * sourceStride;
                            currentSourcePixelAddress += xx * bytesPerPixel;

                            if (firstImage ||
                                (this.technique == ProjectionTechnique.Mip &&
                                    ((*currentSourcePixelAddress > *currentTargetPixelAddress && !inverseProjection) ||
                                     (*currentSourcePixelAddress < *currentTargetPixelAddress && inverseProjection) )
                                )
                                )
                            {
                                *currentTargetPixelAddress = *currentSourcePixelAddress;
                            }
                            else if (this.technique == ProjectionTechnique.Aip)
                            {
                                int avgVal = (*currentTargetPixelAddress * this.imageCount) + *currentSourcePixelAddress;
                                *(currentTargetPixelAddress) = (byte) (avgVal / (this.imageCount + 1));
                            }
                        }
                    }

                }
                else
                {
                    for (int yy = 0; yy < height; yy++)
                    {
                        for (int xx = 0; xx < width; xx++)
                        {
                            byte* currentTargetPixelAddress = targetPixelAddress;
                            byte* currentSourcePixelAddress = sourcePixelAddress;

                            currentTargetPixelAddress += (yy + y) * targetStride;
                            currentTargetPixelAddress += (xx + x) * bytesPerPixel;

                            currentSourcePixelAddress += yy * sourceStride;
                            currentSourcePixelAddress += xx * bytesPerPixel;

                            if (firstImage ||
                                (this.technique == ProjectionTechnique.Mip &&
                                    ((*((UInt16*)currentSourcePixelAddress) > *((UInt16*)currentTargetPixelAddress) && !inverseProjection) ||
                                     (*((UInt16*)currentSourcePixelAddress) < *((UInt16*)currentTargetPixelAddress) && inverseProjection))
                                )
                            )
                            {
                                *((UInt16*)currentTargetPixelAddress) = *((UInt16*)currentSourcePixelAddress);
                            }
                            else if (this.technique == ProjectionTechnique.Aip)
                            {
                                int avgVal = (*(UInt16*)(currentTargetPixelAddress) * this.imageCount) + *((UInt16*)currentSourcePixelAddress);
                                *((UInt16*)currentTargetPixelAddress) = (UInt16) (avgVal / (this.imageCount +1));
                            }
                        }
                    }

                }

            }
        }

        /// <summary>
        /// Creates a 96-dpi bitmap. On OutOfMemoryException it logs the error, forces a garbage
        /// collection and retries once; a second failure propagates.
        /// </summary>
        WriteableBitmap NewWriteableBitmap(int bmpWidth, int bmpHeight, PixelFormat pixelFormat)
        {
            try
            {
                return new WriteableBitmap(bmpWidth, bmpHeight, 96.0, 96.0, pixelFormat, null);
            }
            catch (OutOfMemoryException ex)
            {
                Log.Error("OutOfMemoryException while trying to create a new WriteableBitmap", ex);
                System.GC.Collect();
                return new WriteableBitmap(bmpWidth, bmpHeight, 96.0, 96.0, pixelFormat, null);
            }
        }

        #region IDisposable Members
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only explicit disposal calls Close; the flag makes repeated Dispose calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Close();
                }

                disposed = true;
            }
        }
        #endregion
    }
}
