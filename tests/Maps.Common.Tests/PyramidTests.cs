/*
 * Tests cover the histogram calculator over large images and the keyed queue. The calculator is
 * initialised with an image and a caller-owned IHistogram, then runs and signals Finished. Each
 * histogram fact waits on that event, for at most 20 seconds, before reading the bins. The local
 * Histogram is a plain 256-bin array whose min, max and tail answers are simply stored values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Maps.Common.ImageAnalysis;
using Maps.Common.LargeImage;
using Maps.Common.Pyramid;
using Rendario.Imaging;
using Xunit;

namespace Maps.Common.Tests
{
    public class PyramidTests
    {
        /// <summary>The caller's histogram: bins over 0..255.</summary>
        private class Histogram : IHistogram
        {
            /// <summary>
            /// The defaults accept the full 8-bit range. One fact narrows MaxPixelIntensity to show
            /// values being skipped.
            /// </summary>
            public ushort MinPixelIntensity { get; set; } = 0;
            public ushort MaxPixelIntensity { get; set; } = 255;
            public ushort PixelMin { get; set; }
            public ushort PixelMax { get; set; }
            public long MaxValue { get; set; }
            public long NumValues { get; set; }
            public int NumBins => 256;
            public long[] Bins { get; } = new long[256];
            public bool IsDirty { get; set; }

            public void Reset()
            {
                Array.Clear(Bins, 0, Bins.Length);
                NumValues = MaxValue = 0;
            }

            public double GetNormalizedBin(int index) => (double)Bins[index] / MaxValue;
            /// <summary>
            /// Aggregation and tail arguments are ignored and the stored values returned.
            /// </summary>
            public double GetAggregatedNormalizedBin(int index, int aggregationFactor, int maxValue) => GetNormalizedBin(index);
            public ushort GetPixelMin(float blackTailPercent) => PixelMin;
            public ushort GetPixelMax(float whiteTailPercent, float blackTailPercent) => PixelMax;
        }

        [Fact]
        public void TheHistogramOfALargeImageCountsItsPixelValues()
        {
            var image = new LargeRawImageFactory().Create(new Size(1030, 1024), PixelFormat.Format8bppIndexed);
            // Only the 60 pixels of a 20x3 gradient starting at 100 are set; every other pixel
            // stays 0.
            image.SetImageData(0, 0, LargeImageTests.Gradient(20, 3, 100));
            var histogram = new Histogram();
            var calculator = new LargeImageHistogramCalculator();
            calculator.Initialize(image, histogram);
            var progress = new List<float>();
            var done = new ManualResetEventSlim();
            calculator.ProgressChanged += (s, e) => progress.Add(e.ProgressPercentage);
            calculator.Finished += (s, e) => done.Set();

            calculator.Run();

            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            Assert.Null(calculator.Exception);
            Assert.Equal(1030 * 1024, histogram.NumValues);
            // All but 60 pixels are 0, so bin 0 holds 1030 * 1024 - 60 and is also the largest
            // bin. Value 100 occurs once (row 0, column 0). Value 120 occurs twice (row 1 column
            // 10, row 2 column 0).
            Assert.Equal(1030 * 1024 - 60, histogram.Bins[0]);
            Assert.Equal(1, histogram.Bins[100]);
            Assert.Equal(2, histogram.Bins[120]);
            Assert.Equal(1030 * 1024 - 60, histogram.MaxValue);
            Assert.Equal(100, progress.Last());
        }

        private static LargeImageHistogramCalculator Calculate(ILargeImage image, Histogram histogram)
        {
            var calculator = new LargeImageHistogramCalculator();
            calculator.Initialize(image, histogram);
            var done = new ManualResetEventSlim();
            calculator.Finished += (s, e) => done.Set();
            calculator.Run();
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            return calculator;
        }

        [Fact]
        public void TheHistogramSkipsValuesOutsideItsRangeAndWeighsEachColourChannel()
        {
            var gray = new LargeRawImageFactory().Create(new Size(20, 3), PixelFormat.Format8bppIndexed);
            gray.SetImageData(0, 0, LargeImageTests.Gradient(20, 3, 100));
            var histogram = new Histogram { MaxPixelIntensity = 119 };
            Assert.Null(Calculate(gray, histogram).Exception);
            // With the maximum at 119, rows 0 and 1 contribute 20 and 10 values (100..119 and
            // 110..119), and row 2 (120..139) is all skipped, leaving 30.
            Assert.Equal(60 - 30, histogram.NumValues);

            // One red pixel of a GDI+ ARGB image, bytes blue, green, red, alpha: luma 0.299 * 255.
            var colour = new LargeRawImageFactory().Create(new Size(1, 1), PixelFormat.Format32bppArgb);
            var red = new RawImage(1, 1, RawImage.Encoding.Bgra, 32, RawImage.Access.ReadWrite);
            Marshal.Copy(new byte[] { 0, 0, 255, 255 }, 0, red.GetWriteAccess<byte>().Ptr(), 4);
            colour.SetImageData(0, 0, red);
            histogram = new Histogram();
            Assert.Null(Calculate(colour, histogram).Exception);
            // 0.299 * 255 = 76.245, which falls in bin 76.
            Assert.Equal(1, histogram.Bins[76]);
        }

        private class Item : Queue<string, Item>.IQueueItem
        {
            public string Key { get; set; }
        }

        [Fact]
        public void TheQueueServesTheLastQueuedItemFirstAndSignalsWhileNotEmpty()
        {
            var queue = new Queue<string, Item>();
            Assert.False(queue.QueueNotEmpty.WaitOne(0));
            Assert.Null(queue.GetLast());

            var first = new Item { Key = "a" };
            var second = new Item { Key = "b" };
            queue.Push(first);
            queue.Add(second);

            Assert.True(queue.QueueNotEmpty.WaitOne(0));
            // Push and Add both insert. GetLast returns the most recently inserted item, second,
            // and Get finds an item by key or returns null.
            Assert.Same(second, queue.GetLast());
            Assert.Same(first, queue.Get("a"));
            Assert.Null(queue.Get("c"));

            // Items can be removed by key or by reference, and removing one already gone returns
            // false. QueueNotEmpty stays set while one item remains and clears once Count reaches
            // 0.
            Assert.True(queue.Remove("b"));
            Assert.Same(first, queue.GetLast());
            Assert.True(queue.QueueNotEmpty.WaitOne(0));
            Assert.True(queue.Remove(first));
            Assert.False(queue.Remove(first));
            Assert.Equal(0, queue.Count);
            Assert.False(queue.QueueNotEmpty.WaitOne(0));
        }
    }
}
