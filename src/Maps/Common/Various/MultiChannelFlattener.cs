/*
 * Flattens several full-size channel images into one 8-bit greyscale, LZW-compressed, tiled TIFF
 * file. CreateMultiChannel stores the inputs in fields and blocks while ImageThread runs on a
 * dedicated STA thread. ImageThread walks the output in 2048 by 2048 tiles and copies each visible
 * channel's part of the tile into a reused buffer. It mixes the channels with one
 * ChannelMixerShader2 and averages the mixed colour to grey before writing each tile. Because
 * inputs and buffers live in fields, calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BitMiracle.LibTiff.Classic;
using Maps.Common.Shaders;
using Maps.Common.Utils;
using Color = System.Windows.Media.Color;
using PixelFormat = System.Windows.Media.PixelFormat;
using Rectangle = System.Drawing.Rectangle;

namespace Maps.Common.Various
{
    public class MultiChannelFlattener : IDisposable
    {
        #region Fields
        private bool disposed;
        private WriteableBitmap privateWriteableBitmap32b;
        /// <summary>
        /// Cached image buffers reused while the requested size and format stay the same; Dispose
        /// releases both.
        /// </summary>
        private ImageBuffer privateImageBuffer;
        private ImageBuffer privateTileImageBuffer;
        /// <summary>
        /// Cached RGB raster for one tile and its length, reallocated only when the length changes.
        /// </summary>
        private byte[] privateTileRaster;
        private int privateTileRasterLength;
        private Size imageSize;
        /// <summary>
        /// Fixed at 2048 by 2048; the shaders, the tile buffer and the TIFF tile size all use it.
        /// </summary>
        private Size tileImageSize;
        private IList<Rendario.Imaging.RawImage> channelRawImages;
        private MultiChannelPreprocessParameters multiParams;
        private string resultFullPath;
        private ChannelMixerShader2 mixer;
        private ChannelCorrelationShader2[] channelShaders;
        #endregion Fields

        #region Initialisation
        /// <summary>
        /// Only stores the sizes; no thread or buffer exists until CreateMultiChannel runs.
        /// </summary>
        public MultiChannelFlattener(Size imageSize)
        {
            this.imageSize = imageSize;
            this.tileImageSize = new Size(2048, 2048);
        }
        #endregion Initialisation

        #region Public Methods
        /// <summary>
        /// Returns only after the whole file is written, since RunBackgroundStaThread waits for the
        /// task; an empty or whitespace path writes nothing.
        /// </summary>
        public void CreateMultiChannel(
            IList<Rendario.Imaging.RawImage> channelImages,
            MultiChannelPreprocessParameters multiParams,
            string resultFullPath)
        {
            this.channelRawImages = channelImages;
            this.multiParams = multiParams;
            this.resultFullPath = resultFullPath;

            RunBackgroundStaThread();
        }

        #region Private Methods
        /// <summary>
        /// Runs ImageThread on a scheduler that owns one STA thread, waits for it, and then
        /// disposes the scheduler; an exception thrown by ImageThread comes out of Wait wrapped in
        /// an AggregateException.
        /// </summary>
        private void RunBackgroundStaThread()
        {
            using (StaDedicatedThreadTaskScheduler scheduler =
                new StaDedicatedThreadTaskScheduler())
            {
                Task.Factory.StartNew(ImageThread,
                    System.Threading.CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    scheduler).Wait();
            }
        }

        private WriteableBitmap GetWriteableBitmap32b(int height, int width)
        {
            if (privateWriteableBitmap32b != null)
            {
                if (privateWriteableBitmap32b.PixelHeight != height ||
                    privateWriteableBitmap32b.PixelWidth != width)
                {
                    privateWriteableBitmap32b = null;
                }
            }
            if (privateWriteableBitmap32b == null)
            {
                privateWriteableBitmap32b =
                    new WriteableBitmap(imageSize.Width, imageSize.Height,
                        96d, 96d, PixelFormats.Bgra32, null);
            }
            return privateWriteableBitmap32b;
        }

        /// <summary>
        /// Reuses the cached buffer when height, width and format all match; otherwise disposes it
        /// and allocates a new one. The returned buffer stays owned by this instance.
        /// </summary>
        private ImageBuffer GetImageBuffer(int height, int width, PixelFormat pixelFormat)
        {
            if (privateImageBuffer != null)
            {
                if (privateImageBuffer.Height != height ||
                    privateImageBuffer.Width != width ||
                    privateImageBuffer.Format != pixelFormat)
                {
                    privateImageBuffer.Dispose();
                    privateImageBuffer = null;
                }
            }
            if (privateImageBuffer == null)
            {
                privateImageBuffer = new ImageBuffer(height, width, pixelFormat);
            }
            return privateImageBuffer;
        }

        /// <summary>
        /// Same caching rule as GetImageBuffer. Within one tile, channels with different pixel
        /// formats force a reallocation at each format change.
        /// </summary>
        private ImageBuffer GetTileImageBuffer(int height, int width, PixelFormat pixelFormat)
        {
            if (privateTileImageBuffer != null)
            {
                if (privateTileImageBuffer.Height != height ||
                    privateTileImageBuffer.Width != width ||
                    privateTileImageBuffer.Format != pixelFormat)
                {
                    privateTileImageBuffer.Dispose();
                    privateTileImageBuffer = null;
                }
            }
            if (privateTileImageBuffer == null)
            {
                privateTileImageBuffer = new ImageBuffer(height, width, pixelFormat);
            }
            return privateTileImageBuffer;
        }

        /// <summary>
        /// Length is the Rgb24 stride times the height, and the array is shared by all tiles.
        /// </summary>
        private byte[] GetTileRaster(int height, int width)
        {
            int tileRasterLength =
                ImageUtilities.GetStride(width, PixelFormats.Rgb24) * height;
            if (privateTileRaster != null && tileRasterLength != privateTileRasterLength)
            {
                privateTileRaster = null;
            }
            if (privateTileRaster == null)
            {
                privateTileRasterLength = tileRasterLength;
                privateTileRaster = new byte[privateTileRasterLength];
            }
            return privateTileRaster;
        }

        /// <summary>
        /// Converts a tile to BGRA bytes, the form the mixer takes as SourcePixels.
        /// </summary>
        private byte[] PrepareImageForShader(BitmapSource source)
        {
            return ImageUtilities.GetBgraPixels(source);
        }

        /// <summary>
        /// Reads the fields set by CreateMultiChannel; a null channel list counts as zero channels,
        /// which still creates the mixer.
        /// </summary>
        private void ImageThread()
        {
            int count = 0;
            if (channelRawImages != null && channelRawImages.Count > count)
            {
                count = channelRawImages.Count;
            }
            channelShaders = new ChannelCorrelationShader2[count];
            for (int i = 0; i < count; i++)
            {
                channelShaders[i] =
                    new ChannelCorrelationShader2(
                        tileImageSize.Width, tileImageSize.Height,
                        96, 96);
            }
            mixer =
                new ChannelMixerShader2(tileImageSize.Width, tileImageSize.Height,
                    96, 96);

            // Trimmed, so a whitespace-only path counts as empty and no file is created.
            resultFullPath = resultFullPath.Trim();
            if (resultFullPath.Length > 0)
            {
                // Mode "w" creates or overwrites the file; leaving the using block closes the
                // file.
                using (var image = Tiff.Open(resultFullPath, "w"))
                {
                    image.SetWidth(imageSize.Width);
                    image.SetHeight(imageSize.Height);
                    // Output is 8-bit grey, one byte per pixel, matching the flatTileGray array
                    // written for each tile.
                    PixelFormat pixelFormat = PixelFormats.Gray8;
                    image.SetHorizontalResolution(96);
                    image.SetVerticalResolution(96);
                    image.SetTileWidth(tileImageSize.Width);
                    image.SetTileHeight(tileImageSize.Height);
                    image.SetCompression(Compression.LZW);
                    image.SetPixelFormat(pixelFormat);
                    image.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);

                    Rectangle tileRect =
                        new Rectangle(0, 0,
                            tileImageSize.Width, tileImageSize.Height);
                    byte[] tileRaster = GetTileRaster(tileImageSize.Height, tileImageSize.Width);
                    // Tile counts round up: a 5000-pixel-wide image needs ceil(5000 / 2048) = 3
                    // tile columns.
                    int tilesWide = (int)Math.Ceiling((double)imageSize.Width / tileImageSize.Width);
                    int tilesHigh = (int)Math.Ceiling((double)imageSize.Height / tileImageSize.Height);
                    for (int iTileY = 0; iTileY < tilesHigh; iTileY++)
                    {
                        for (int iTileX = 0; iTileX < tilesWide; iTileX++)
                        {
                            Rectangle levelRect =
                                new Rectangle(iTileX * tileImageSize.Width, iTileY * tileImageSize.Height,
                                    tileImageSize.Width, tileImageSize.Height);
                            // Clips the last column or row to the image: with width 5000, the
                            // third tile starts at 4096 and keeps 904 pixels.
                            if (levelRect.Right > imageSize.Width)
                            {
                                levelRect.Width = imageSize.Width - levelRect.X;
                            }
                            if (levelRect.Bottom > imageSize.Height)
                            {
                                levelRect.Height = imageSize.Height - levelRect.Y;
                            }

                            List<ChannelMixerSource> sources =
                                    new List<ChannelMixerSource>();
                            // Visibility, opacity and order come from the channel parameters, or
                            // fall back to visible, opaque, non-additive defaults when none exist.
                            for (int i = 0; i < count; i++)
                            {
                                ChannelParameters channelParams = null;
                                ChannelMixerSource source =
                                    new ChannelMixerSource();

                                if (multiParams != null)
                                {
                                    channelParams =
                                        multiParams.Channels[i] as ChannelParameters;
                                }
                                if (channelParams != null)
                                {
                                    source.IsVisible = channelParams.IsVisible;
                                    source.Additive = channelParams.IsAdditive;
                                    source.Opacity = channelParams.Opacity;
                                    source.DisplayOrder = channelParams.DisplayOrder;
                                }
                                else
                                {
                                    // create empty ChannelParameters
                                    source.IsVisible = true;
                                    source.Additive = false;
                                    source.Opacity = 1.0;
                                    source.DisplayOrder = 0;
                                }
                                // don't include not-visible or zero-opacity maps
                                if (source.IsVisible && source.Opacity > 0)
                                {
                                    Rendario.Imaging.RawImage channelRawImage = channelRawImages[i];
                                    PixelFormat subImagePixelFormat =
                                        ImageUtilities.ConvertPixelFormat(channelRawImage.Descriptor);

                                    // The buffer always has the full tile size, even when
                                    // levelRect is clipped at the right or bottom edge.
                                    ImageBuffer tileBuff = GetTileImageBuffer(
                                        tileImageSize.Height, tileImageSize.Width,
                                        subImagePixelFormat);
                                    ImageUtilities.CopySubImage(
                                        channelRawImage,
                                        levelRect,
                                        tileBuff);
                                    BitmapSource tileChannelBitmap = 
                                            ImageUtilities.GetBitmapSource(tileBuff);

                                    source.SourcePixels =
                                            PrepareImageForShader(tileChannelBitmap);
                                    sources.Add(source);
                                }
                            }

                            // blend the channels
                            byte[] flatTileColor =mixer.Run(sources);
                            // One grey byte per pixel of the full tile, since every TIFF tile has
                            // the configured tile size.
                            int rasterTileSize = tileRect.Width * tileRect.Height;
                            byte[] flatTileGray = new byte[rasterTileSize];
                            BitmapSource tileColorized =
                                    ImageUtilities.GetBitmapFromRgbaPixels(flatTileColor,
                                                tileRect.Width, tileRect.Height);
                            // Turns the mixed BGRA output into a 24-bit RGB raster of three bytes
                            // per pixel, which the loop below reads in steps of three.
                            ImageUtilities.Convert32BGRATo24RGBRaster(tileColorized, tileRaster);
                            int index = 0;
                            for (int iRasterTileSize = 0; iRasterTileSize < rasterTileSize; iRasterTileSize++)
                            {
                                // Grey is the plain mean of R, G and B with integer division, e.g.
                                // (30 + 60 + 90) / 3 = 60.
                                flatTileGray[iRasterTileSize] =
                                        (byte)((tileRaster[index] + tileRaster[index + 1] + tileRaster[index + 2]) / 3);
                                index += 3;
                            }
                            
                            // The tile goes in at its top-left pixel position, with depth 0 and
                            // sample plane 0.
                            image.WriteTile(flatTileGray,
                                iTileX * tileImageSize.Width, iTileY * tileImageSize.Height,
                                0, 0);
                        }
                    }
                }
            }
        }
        #endregion Private Methods
        #endregion Public Methods

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the two cached image buffers only on an explicit Dispose; from the finalizer it
        /// just marks the instance disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (privateImageBuffer != null)
                    {
                        privateImageBuffer.Dispose();
                        privateImageBuffer = null;
                    }
                    if (privateTileImageBuffer != null)
                    {
                        privateTileImageBuffer.Dispose();
                        privateTileImageBuffer = null;
                    }
                }
                disposed = true;
            }
        }

        ~MultiChannelFlattener()
        {
            Dispose(false);
        }
        #endregion IDisposable
    }
}
