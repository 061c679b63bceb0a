/*
 * Unit tests pin down what small shared helpers return: byte-size texts, tolerance comparisons,
 * enum attribute texts, chained exception messages, a scoped invariant culture, temp file names,
 * range notifications, HSL colour conversion and batched tile notices. Each fact builds its own
 * inputs and checks returned values or raised events. The facts share no state. The culture fact
 * is the one exception: it changes the thread culture and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using Maps.Common.ComputedTileImageProviderUtils;
using Maps.Common.Extensions;
using Maps.Common.Types;
using Maps.Common.Utils;
using Maps.Common.Various;
using Xunit;
using Decimal = Maps.Common.Types.Decimal;

namespace Maps.Common.Tests
{
    public class HelpersTests
    {
        /// <summary>
        /// Light carries both a Description and an EnumString while Dark carries neither, so the
        /// enum-text fact covers each helper's attribute lookup and its fallback to the member
        /// name.
        /// </summary>
        private enum Shade
        {
            [Description("Light grey")] [EnumString("light")] Light,
            Dark
        }

        [Fact]
        public void FormattersAndComparisonsGiveTheDocumentedValues()
        {
            Assert.Equal("500 B", Formatters.FormatByteSize(500));
            // 1536 bytes is 1.5 KB. The expected text is built with 1.5.ToString, so the assertion
            // follows the current culture's decimal separator.
            Assert.Equal(1.5.ToString("0.#") + " KB", Formatters.FormatByteSize(1536));
            // 2L << 30 is 2 * 1024^3 bytes, so the formatter scales by 1024 per unit and drops a
            // zero fraction.
            Assert.Equal("2 GB", Formatters.FormatByteSize(2L << 30));

            // With precision 2, 1.005 equals 1.0 but 1.02 does not. A null matches only another
            // null, and a negative precision throws.
            Assert.True(1.005.DoubleEqualsWithPrecision(1.0, 2));
            Assert.False(1.02.DoubleEqualsWithPrecision(1.0, 2));
            Assert.True(((double?)null).DoubleEqualsWithPrecision(null, 2));
            Assert.False(1.0.DoubleEqualsWithPrecision((double?)null, 2));
            Assert.Throws<InvalidOperationException>(() => 1.0.DoubleEqualsWithPrecision(1.0, -1));
            // Decimal is the Maps.Common.Types alias, not System.Decimal. The two values differ by
            // about 5e-13, which its delta comparison treats as equal.
            Assert.True(Decimal.DoubleEqualsWithDelta(1000.0, 1000.0000000000005));
        }

        [Fact]
        public void EnumTextsComeFromTheirAttributes()
        {
            Assert.Equal("Light grey", Shade.Light.GetDescription());
            Assert.Equal("Dark", Shade.Dark.GetDescription());
            Assert.Equal("light", EnumStringAttribute.GetStringValue(Shade.Light));
            Assert.Equal("Dark", EnumStringAttribute.GetStringValue(Shade.Dark));
        }

        [Fact]
        public void SmallHelpersDoTheirOneThing()
        {
            var nl = Environment.NewLine;
            // The heading and each nested message are joined by a blank line (two newlines),
            // outermost exception first.
            Assert.Equal("Saving failed" + nl + nl + "outer" + nl + nl + "inner",
                new Exception("outer", new Exception("inner")).GetNestedExceptionMessages("Saving failed"));
            // A null exception yields the UnknownError constant instead of throwing.
            Assert.Equal(ExceptionExtensions.UnknownError, ((Exception)null).GetNestedExceptionMessages());

            var original = Thread.CurrentThread.CurrentCulture;
            // German culture writes 1.5 as "1,5", which makes the invariant scope visible: inside
            // the using block the dot appears, and disposing the block brings the comma back.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (CultureBlock.UseInvariantCulture())
                {
                    Assert.Equal("1.5", 1.5.ToString());
                }
                Assert.Equal("1,5", 1.5.ToString());
            }
            finally
            {
                // Restoring in finally keeps a failed assertion from leaving German culture on
                // this thread for later tests.
                Thread.CurrentThread.CurrentCulture = original;
            }

            var temp = PathHelper.GetTempFileName("tif");
            // GetDirectoryName drops the trailing separator that GetTempPath keeps, so the
            // separator is appended before comparing.
            Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(temp) + Path.DirectorySeparatorChar);
            Assert.Equal(".tif", Path.GetExtension(temp));
        }

        [Fact]
        public void RangeObservableCollectionRaisesOneResetForARange()
        {
            var collection = new RangeObservableCollection<int>(new[] { 1 });
            var events = new List<NotifyCollectionChangedAction>();
            collection.CollectionChanged += (s, e) => events.Add(e.Action);

            // Three items added as a range raise exactly one Reset event, not three Add events.
            collection.AddRange(new[] { 2, 3, 4 });

            Assert.Equal(new[] { 1, 2, 3, 4 }, collection);
            Assert.Equal(NotifyCollectionChangedAction.Reset, Assert.Single(events));
        }

        [Fact]
        public void HslRoundTripsAColour()
        {
            // Orange (1, 0.5, 0) has a hue of 30 degrees, held as a fraction of a full turn, and
            // full saturation.
            var hsl = ColorUtilities.Rgb2Hsl(new RGB(1f, 0.5f, 0f));
            Assert.Equal(30f / 360f, hsl.H, 3);
            Assert.Equal(1f, hsl.S, 3);

            var rgb = ColorUtilities.Hsl2Rgb(hsl);
            Assert.Equal(1f, rgb.R, 2);
            Assert.Equal(0.5f, rgb.G, 2);
            Assert.Equal(0f, rgb.B, 2);
            // With zero saturation the colour is grey, so each channel equals the lightness, 0.25.
            Assert.Equal(0.25f, ColorUtilities.Hsl2Rgb(new HSL(0.3f, 0f, 0.25f)).G, 3);
        }

        /// <summary>
        /// StillCurrent defaults to true, so a request counts as stale only when a fact sets it
        /// false.
        /// </summary>
        private class Request : ITileRenderRequest
        {
            public int Level { get; set; }
            public int Column { get; set; }
            public int Row { get; set; }
            public bool StillCurrent { get; set; } = true;
        }

        [Fact]
        public void TileNoticesAreBatchedAndSentOnce()
        {
            var sent = new List<string>();
            // The one-hour interval keeps the timer from firing during the fact, so nothing is
            // sent until Flush.
            var notifications = new ImageUpdateNotifications((image, level, column, row) => sent.Add($"{level}/{column}/{row}"), TimeSpan.FromHours(1));
            notifications.BeginRequestTimer();
            notifications.Add(new Request { Level = 0, Column = 1, Row = 2 });
            // The duplicate tile collapses to one notice and the request with StillCurrent false
            // is dropped, leaving only "0/1/2".
            notifications.Add(new Request { Level = 0, Column = 1, Row = 2 });
            notifications.Add(new Request { Level = 1, Column = 0, Row = 0, StillCurrent = false });
            Assert.Empty(sent);

            notifications.Flush();
            Assert.Equal(new[] { "0/1/2" }, sent);

            // With a zero interval, once the timer has started and a short sleep has passed, Add
            // sends at once. The notice lands as the second entry of the shared list.
            notifications = new ImageUpdateNotifications((image, level, column, row) => sent.Add($"{level}/{column}/{row}"), TimeSpan.Zero);
            notifications.BeginRequestTimer();
            Thread.Sleep(5);
            notifications.Add(new Request { Level = 2, Column = 3, Row = 4 });
            Assert.Equal("2/3/4", sent[1]);
        }
    }
}
