/*
 * Tests cover machine-level helpers: saving one screenshot per screen to files named from a
 * pattern, and system information queries that return "Unknown" and log a warning where WMI is not
 * available.
 */
using System;
using System.IO;
using Maps.Common.Utils;
using Xunit;

namespace Maps.Common.Tests
{
    public class MachineTests
    {
        [Fact]
        public void ScreenshotsAreSavedOnePerScreenInThePatternsFormat()
        {
            // Mono's WinForms loads GTK+ 2 for its colours unless the desktop is KDE, and OpenCV's
            // native library brings GTK+ 3: the two in one process abort it.
            Environment.SetEnvironmentVariable("DESKTOP_SESSION", "KDE");
            using (var folder = new TestFolder())
            {
                // The {0} takes the screen index and the trailing space is trimmed, so screen 0
                // becomes "shot 0.png".
                var files = ScreenShotHelper.SaveAndTakeAllScreensScreenShot(folder.Path, "shot {0}.png ");

                Assert.NotEmpty(files);
                Assert.Equal(Path.Combine(folder.Path, "shot 0.png"), files[0]);
                using (var image = System.Drawing.Image.FromFile(files[0]))
                {
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, image.RawFormat);
                    Assert.True(image.Width > 0);
                }
            }
        }

        [Fact]
        public void SystemInfoAnswersWithItsFallbackWhereWmiIsMissing()
        {
            var events = LoggingTests.Record(() =>
            {
                // Each query returns "Unknown". The physical memory query also logs a warning,
                // captured here through LoggingTests.Record.
                Assert.Equal("Unknown", SystemInfo.GetOSFriendlyName());
                Assert.Equal("Unknown", SystemInfo.GetPhysicalMemoryFormatted());
                Assert.Equal("Unknown", SystemInfo.GetPagingFileSizeFormatted());
            });
            Assert.Contains(events, e => e.StartsWith("Warning|General|Cannot get Win32_PhysicalMemory"));
        }
    }
}
