/*
 * Blends several same-sized channel bitmaps into one result bitmap on a single STA worker thread.
 * A caller passes a request to CreateMultiChannel, which checks the sizes and the channel count,
 * queues the request or joins a matching queued one, and blocks on the request's Finished event.
 * The worker takes requests from the shared queue. It renders each greyscale channel through its
 * own ChannelCorrelationShader2 in parallel tasks and weights 32-bit channels by hand. It then
 * feeds the visible channels to a mixer shader chosen from the channel metadata. Dispose signals
 * the worker to stop and waits for it to end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Color = System.Windows.Media.Color;
using Maps.Common.Shaders;
using Maps.Common.Pyramid;
using Maps.Common.Properties;
using Maps.Common.Utils;
using RectD = System.Windows.Rect;
using PointD = System.Windows.Point;

namespace Maps.Common.Various
{
    public class MultiChannelCorrelator : IMultiChannelCorrelator, IDisposable
    {
        /// <summary>
        /// Pairs a channel bitmap with the depth it had before loading; PutChannelsTogether uses
        /// that depth to choose how the bitmap is copied and rendered.
        /// </summary>
        public class ChannelImageRecord
        {
            public ChannelImageRecord(Bitmap bitmap, int originalPixelDepth)
            {
                Bitmap = bitmap;
                OriginalPixelDepth = originalPixelDepth;
            }

            public Bitmap Bitmap { get; }

            public int OriginalPixelDepth { get; private set; }
        }

        /// <summary>
        /// One unit of work shared by the caller thread and the worker thread: callers wait on
        /// Finished and then read Success, which the worker sets only after PutChannelsTogether
        /// returns without an exception.
        /// </summary>
        private class ImageRequest : Queue<object, ImageRequest>.IQueueItem
        {
            public object Key { get; private set; }

            /// <summary>
            /// Set under the queue lock when the worker removes the request. Cleared when
            /// processing ends, whether it succeeded or not.
            /// </summary>
            public bool InProgress { get; set; }

            public bool Success { get; set; }

            /// <summary>
            /// Manual reset, so the single Set after processing releases every caller that joined
            /// this request.
            /// </summary>
            public ManualResetEvent Finished { get; private set; }

            public ChannelImageRecord[] ChannelRecords { get; private set; }

            public MultiChannelPreprocessParameters MultiParams { get; private set; }

            /// <summary>
            /// The blended image is written into this bitmap. It is also part of the match test in
            /// CreateMultiChannel, so two callers share a request only when they target the same
            /// bitmap.
            /// </summary>
            public Bitmap Result { get; set; }

            public ImageRequest(object key,
                ChannelImageRecord[] channelRecords,
                MultiChannelPreprocessParameters multiParams,
                Bitmap result)
            {
                this.Key = key;
                this.InProgress = false;
                this.Success = false;

                this.ChannelRecords = channelRecords;
                this.MultiParams = multiParams;
                this.Result = result;

                this.Finished = new ManualResetEvent(false);
            }
        }

        private static object syncObj = new object();
        private static MultiChannelCorrelator instance = null;
        /// <summary>
        /// Created lazily on first access under syncObj, so concurrent first callers still get one
        /// instance; that instance always works on 1024 by 1024 images.
        /// </summary>
        public static MultiChannelCorrelator Instance
        {
            get
            {
                lock (MultiChannelCorrelator.syncObj)
                {
                    if (instance == null)
                    {
                        instance = new MultiChannelCorrelator(new Size(1024, 1024));
                    }
                    return MultiChannelCorrelator.instance;
                }
            }
        }

        /// <summary>
        /// Every channel bitmap and the result bitmap must have exactly this size, or
        /// ValidateParameters throws; the WPF bitmaps and shaders are also created at this size.
        /// </summary>
        private readonly Size imageSize;
        private Queue<object, ImageRequest> imageRequestQueue;
        private ManualResetEvent quitWorkerThreads;
        private Thread imageThread;
        /// <summary>
        /// Static counter appended to the worker thread name, so the first correlator's thread ends
        /// in 0, the second in 1, and so on.
        /// </summary>
        private static int threadNameId;

        public MultiChannelCorrelator(Size imageSize)
        {
            this.imageSize = imageSize;
            Initialize();
        }

        /// <summary>
        /// Creates the quit event and the request queue before the thread starts, because
        /// ImageThread waits on both at once. The apartment state is set before Start, since a
        /// thread's apartment can only be chosen before it runs. As a background thread it does not
        /// keep the process alive.
        /// </summary>
        private void Initialize()
        {
            this.quitWorkerThreads = new ManualResetEvent(false);
            this.imageRequestQueue = new Queue<object, ImageRequest>();
            this.imageThread = new Thread(ImageThread);
            this.imageThread.Name = "MultiChannelCorrelator_ImageLoadThread" + MultiChannelCorrelator.threadNameId.ToString();
            this.imageThread.IsBackground = true;
            this.imageThread.SetApartmentState(ApartmentState.STA);
            this.imageThread.Start();
            MultiChannelCorrelator.threadNameId++;
        }

        /// <summary>
        /// Blocks the calling thread until the worker has processed the request. Returns true only
        /// if blending finished without an exception. Invalid sizes or channel counts throw from
        /// ValidateParameters before anything is queued.
        /// </summary>
        public bool CreateMultiChannel(
            object imageRequestKey,
            ChannelImageRecord[] channelRecords,
            MultiChannelPreprocessParameters multiParams,
            Bitmap result)
        {
            this.ValidateParameters(channelRecords, multiParams, result);
            ImageRequest request = new ImageRequest(imageRequestKey, channelRecords, multiParams, result);
            lock (this.imageRequestQueue)
            {
                // A request with the same key and result bitmap that is still queued is shared,
                // so concurrent callers wait on one job. A caller with another result bitmap
                // queues its own request.
                ImageRequest requestInQueue = this.imageRequestQueue.Get(request.Key);
                // Get only finds requests the worker has not taken yet, because the worker removes
                // a request before processing it; a caller arriving while the matching request is
                // in progress queues a new one.
                if (requestInQueue == null || requestInQueue.Result != result)
                {
                    // add the request, wait for completition
                    this.imageRequestQueue.Add(request);
                }
                else
                {
                    // reuse the in-queue request
                    request = requestInQueue;
                }
            }
            // Waits with no lock held, so the worker can take the queue lock while callers block.
            request.Finished.WaitOne();
            return request.Success;
        }

        /// <summary>
        /// Logs the details and throws ApplicationException in three cases: a channel bitmap is not
        /// imageSize, multiParams holds a different number of channels than there are records, or
        /// result is not imageSize. multiParams is dereferenced here, so it must not be null.
        /// </summary>
        private void ValidateParameters(
            ChannelImageRecord[] channelRecords,
            MultiChannelPreprocessParameters multiParams,
            Bitmap result)
        {
            if (!channelRecords.All((image) => image.Bitmap.Size == imageSize))
            {
                foreach (var image in channelRecords)
                {
                    Log.Info(string.Format("image.Bitmap.Size is {0}, imageSize is {1}",
                                image.Bitmap.Size,
                                imageSize));
                }
                throw new ApplicationException("Image size differs from expected size");
            }
            if (multiParams.Channels.Count != channelRecords.Length)
            {
                Log.Info(string.Format("multiParams.Channels.Count is {0}, channelRecords.Length is {1}",
                                multiParams.Channels.Count,
                                channelRecords.Length));
                throw new ApplicationException("Channel count differs from expected channel count");
            }
            if (result.Size != imageSize)
            {
                Log.Info(string.Format("result.Size is {0}, imageSize is {1}",
                                result.Size,
                                imageSize));
                throw new ApplicationException("Unexpected result size");
            }
        }

        private void ThreadInitialize()
        {
        }

        /// <summary>
        /// The loop ends once quitWorkerThreads is signalled, either while waiting or between two
        /// requests.
        /// </summary>
        private void ImageThread()
        {
            bool quitRequested = false;
            this.ThreadInitialize();
            while (!quitRequested)
            {
                // WaitAny returns the lowest index among the signalled handles, so a quit signal
                // wins over pending work when both are set.
                switch (WaitHandle.WaitAny(
                    new WaitHandle[] {
                        this.quitWorkerThreads,
                        this.imageRequestQueue.QueueNotEmpty
                    }))
                {
                    case 0: // quit request from outside
                        quitRequested = true;
                        break;

                    case 1: // data in queue
                        // Drains the queue one request at a time. Leaves the inner loop when
                        // GetLast yields nothing or quit has been signalled.
                        while (true)
                        {
                            ImageRequest request;
                            lock (this.imageRequestQueue)
                            {
                                // Removal and InProgress happen under the same lock
                                // CreateMultiChannel uses, so a caller never joins a request the
                                // worker has already taken.
                                request = this.imageRequestQueue.GetLast();
                                if (request != null)
                                {
                                    this.imageRequestQueue.Remove(request);
                                    request.InProgress = true;
                                }
                            }
                            if (request != null)
                            {
                                try
                                {
                                    this.PutChannelsTogether(
                                        request.ChannelRecords,
                                        request.MultiParams,
                                        request.Result);
                                    // Success stays false when blending throws; the error is only
                                    // logged, and callers see false.
                                    request.Success = true;
                                }
                                catch (Exception exception)
                                {
                                    Properties.Log.Error("Exception while putting channels together", exception);
                                }
                                finally
                                {
                                    request.InProgress = false;
                                    // Set in finally, so waiting callers are released even when
                                    // blending failed.
                                    request.Finished.Set();
                                }
                            }
                            // Polls quit without blocking, so a Dispose during a backlog stops the
                            // worker after the current request.
                            quitRequested = this.quitWorkerThreads.WaitOne(0);
                            if (request == null || quitRequested)
                            {
                                break;
                            }
                        }
                        break;

                    default:
                        throw new InvalidOperationException();
                }
            }
            // Shuts down the WPF dispatcher of this thread; CurrentDispatcher creates one if the
            // thread has none yet.
            Dispatcher.CurrentDispatcher.InvokeShutdown();
        }

        /// <summary>
        /// Works in two phases. First it prepares one byte array per visible channel, rendering
        /// greyscale channels in parallel tasks and weighting 32-bit channels inline. Then it
        /// passes the visible channels to the mixer and copies the mixer's output into result. Both
        /// phases apply the same visibility and opacity test, so a channel skipped in the first
        /// keeps a null entry in pixels and is also left out of sources.
        /// </summary>
        private void PutChannelsTogether(
            ChannelImageRecord[] channelRecords,
            MultiChannelPreprocessParameters multiParams,
            Bitmap result)
        {
            // colours of unknown channels
            Color[] colours = {
                Colors.Red,
                Colors.Green, Colors.Blue,
            };

            // raw bitmap image of each channel
            System.Array[] pixels = new System.Array[channelRecords.Length];

            int count = channelRecords.Length;
            List<Task> tasks = new List<Task>();
            ChannelCorrelationShader2[] channelCorrelationShaders = new ChannelCorrelationShader2[count];

            for (int i = 0; i < count; i++)
            {
                ChannelParameters channelParams = null;
                if (multiParams != null)
                {
                    channelParams = multiParams.Channels[i] as ChannelParameters;

                    if (!channelParams.IsVisible || channelParams.Opacity <= 0)
                    {
                        continue; // if channel is not visible, skip pre-rendering
                    }
                }

                BitmapSource sourceBitmapSource;
                // Holds the source bitmap's lock while its pixels are copied, so other code
                // locking the same bitmap cannot change it during the copy.
                lock (channelRecords[i].Bitmap)
                {
                    PixelFormat pixelFormat = PixelFormats.Gray8;
                    if (channelRecords[i].OriginalPixelDepth == 16)
                    {
                        pixelFormat = PixelFormats.Gray16;
                    }
                    else if (channelRecords[i].OriginalPixelDepth == 32)
                    {
                        pixelFormat = PixelFormats.Pbgra32;
                    }

                    WriteableBitmap sourceBitmap = new WriteableBitmap(imageSize.Width, imageSize.Height,
                        96, 96, pixelFormat, null);
                    ImageUtilities.CopyToBitmapSource(channelRecords[i].Bitmap, sourceBitmap);
                    sourceBitmapSource = sourceBitmap;
                }

                // Every depth other than 32 was copied as greyscale above, so it is rendered by
                // the greyscale shader.
                if (channelRecords[i].OriginalPixelDepth != 32) // Gray8 or Gray16 greyscale
                {
                    // we will use ChannelCorrelationShader2 for greyscale, need to pre-render
                    ChannelCorrelationShader2 channelCorrelationShader = new ChannelCorrelationShader2(imageSize.Width, imageSize.Height, 96, 96);
                    channelCorrelationShaders[i] = channelCorrelationShader;
                    channelCorrelationShader.Source = sourceBitmapSource;

                    if (channelParams != null)
                    {
                        channelCorrelationShader.Opacity = channelParams.Opacity;
                        channelCorrelationShader.MainColor = channelParams.Color;
                        channelCorrelationShader.PixelMin = channelParams.PixelMin;
                        channelCorrelationShader.PixelMax = channelParams.PixelMax;
                        channelCorrelationShader.Gamma = channelParams.Gamma;
                        channelCorrelationShader.IsInverted = channelParams.IsInverted;
                        channelCorrelationShader.ZeroIsTransparent = channelParams.ZeroIsTransparent;
                        channelCorrelationShader.IsAdditive = channelParams.IsAdditive;
                        channelCorrelationShader.SaturationWarningEnabled = channelParams.SaturationWarningEnabled;

                        // assign LUT
                        channelCorrelationShader.UseLUT = channelParams.LookupTable != null;
                        channelCorrelationShader.LUT = channelParams.LookupTable;
                    }
                    else
                    {
                        // create empty ChannelParameters
                        channelCorrelationShader.Opacity = 1.0;
                        // Without parameters, channel 0 gets red, channel 1 green and channel 2
                        // blue.
                        channelCorrelationShader.MainColor = colours[i & 3];
                        channelCorrelationShader.PixelMin = 0.0;
                        channelCorrelationShader.PixelMax = 1.0;
                        channelCorrelationShader.SaturationWarningEnabled = false;
                    }

                    // Colour maps come from the channel parameters one by one; with no parameters
                    // the list stays empty.
                    channelCorrelationShader.ColorMaps.Clear();
                    if (channelParams != null)
                    {
                        foreach (ColorMap colorMap in channelParams.ColorMaps)
                        {
                            channelCorrelationShader.ColorMaps.Add(colorMap);
                        }
                    }

                    // channelCorrelationShader is a local of this iteration, so each task's lambda
                    // captures its own shader rather than the last one created.
                    tasks.Add(Task.Run(() => 
                    {
                        channelCorrelationShader.Run();
                        return;
                    }));
                }
                else // Pbgra32
                {
                    // Row length in bytes, rounded up to whole bytes: a 1024-pixel-wide Pbgra32
                    // image gives (1024 * 32 + 7) / 8 = 4096.
                    int stride = (sourceBitmapSource.PixelWidth * sourceBitmapSource.Format.BitsPerPixel + 7) / 8;
                    byte[] rasterData = new byte[sourceBitmapSource.PixelHeight * stride];
                    sourceBitmapSource.CopyPixels(rasterData, stride, 0);

                    pixels[i] = rasterData;

                    // Pbgra32 alpha is premultiplied into BGR actually
                    // recover alpha at first
                    for (int j = 0; j < rasterData.Length; j += 4)
                    {
                        double alpha = channelParams.Opacity * rasterData[j + 3] / 255;
                        rasterData[j] = (byte)(rasterData[j] * alpha + 0.5);
                        rasterData[j + 1] = (byte)(rasterData[j + 1] * alpha + 0.5);
                        rasterData[j + 2] = (byte)(rasterData[j + 2] * alpha + 0.5);
                        rasterData[j + 3] = channelParams.IsAdditive ? (byte)0 : (byte)(255 * alpha + 0.5);
                    }
                }
            }

            // wait for all pre-render tasks to finish
            Task.WaitAll(tasks.ToArray());
            // Read only after WaitAll, because each task fills OutputPixels while it runs; 32-bit
            // channels already stored their bytes and skipped channels stay null.
            for (int i = 0; i < count; i++)
            {
                if (channelCorrelationShaders[i] != null)
                {
                    pixels[i] = channelCorrelationShaders[i].OutputPixels;
                }
            }

            // prepare inputs
            List<ChannelMixerSource> sources = new List<ChannelMixerSource>();
            for (int i = 0; i < count; i++)
            {
                ChannelParameters channelParams = null;
                if (multiParams != null)
                {
                    channelParams = multiParams.Channels[i] as ChannelParameters;
                }
                // Every entry reaching the mixer holds a byte array: shader output for greyscale
                // channels, the weighted raster for 32-bit ones.
                ChannelMixerSource source = new ChannelMixerSource()
                {
                    SourcePixels = (byte[])pixels[i],
                };
                if (channelParams != null)
                {
                    source.IsVisible = channelParams.IsVisible;
                    source.Additive = channelParams.IsAdditive;
                    source.Opacity = channelParams.Opacity;
                    source.DisplayOrder = channelParams.DisplayOrder;
                    source.Metadata = channelParams.Metadata;
                }
                else
                {
                    // create empty ChannelParameters
                    source.IsVisible = true;
                    source.Additive = false;
                    source.Opacity = 1.0;
                    source.DisplayOrder = 0;
                    source.Metadata = null;
                }
                // don't include not-visible or zero-opacity maps
                if (source.IsVisible && source.Opacity > 0)
                {
                    sources.Add(source);
                }
            }

            // blend the channels
            var mixedBitmap = CreateChannelMixerShader(multiParams).Run(sources);

            // write the result
            ImageUtilities.CopyToBitmap(mixedBitmap, result);
        }

        /// <summary>
        /// Picks the mixer from the "ChannelGroup/MapType" metadata of the visible channels. Any
        /// "Quant" selects the quant mixer; otherwise any "Count" selects the count mixer;
        /// otherwise ChannelMixerShader2 is used. For example, one visible Count channel and one
        /// visible Quant channel give the quant mixer.
        /// </summary>
        private IChannelMixerShader CreateChannelMixerShader(MultiChannelPreprocessParameters multiParams)
        {
            bool hasCountMap = false;
            bool hasQuantMap = false;
            foreach (IChannelPreprocessParameters param in multiParams.Channels)
            {
                if (param.IsVisible)
                {
                    string mapType;
                    if (param.Metadata.TryGetValue("ChannelGroup/MapType", out mapType))
                    {
                        if (mapType == "Quant")
                            hasQuantMap = true;
                        else if (mapType == "Count")
                            hasCountMap = true;
                    }
                }
            }

            if (!hasCountMap && !hasQuantMap) // default implementation
            {
                ChannelMixerShader2 shader = new ChannelMixerShader2(imageSize.Width, imageSize.Height, 96, 96);
                if (multiParams != null)
                {
                    // AdditiveAlpha defaults to -1 in the parameters, the same value used here
                    // when no parameters are given.
                    shader.AdditiveOpacity = multiParams.AdditiveAlpha;
                }
                else
                {
                    shader.AdditiveOpacity = -1;
                }
                return shader;
            }
            else if (hasQuantMap)
            {
                return new ChemiSemQuantChannelMixerShader(imageSize.Width, imageSize.Height, 96, 96);
            }
            else // hasCountMap
            {
                return new ChemiSemCountChannelMixerShader(imageSize.Width, imageSize.Height, 96, 96);
            }
        }

        #region IDisposable
        private bool disposed;

        /// <summary>
        /// The disposed flag makes later calls do nothing, so the worker is signalled and joined
        /// only once.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.OnDispose(true);
                this.disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Signals the worker thread to quit, waits for it to end and then disposes the quit event.
        /// The worker thread is a background thread, so it does not keep the process alive.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            // The finalizer passes false, so this block, which touches the event and the thread,
            // runs only from Dispose.
            if (disposing)
            {
                if (this.quitWorkerThreads != null)
                {
                    this.quitWorkerThreads.Set();
                    // Join also waits for a request already in progress, because the worker checks
                    // for quit only while waiting or between requests.
                    this.imageThread.Join();
                    this.quitWorkerThreads.Dispose();
                    this.quitWorkerThreads = null;
                }
            }
        }

        ~MultiChannelCorrelator()
        {
            this.OnDispose(false);
        }
        #endregion
    }
}
