/*
 * Tests drive the OpenCV wrapper through image files: phase correlation, feature matching, focus
 * stacking, in-place rotation and resizing, and the rotating pattern finder. Each fact builds
 * synthetic images from Texture or drawn shapes and saves them to a TestFolder. It then calls the
 * wrapper with the file paths and checks the result against the shift, rotation or size it
 * planted. X64Fact marks every fact here as skipped outside x64 processes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Maps.Common.OpenCV;
using OpenCvSharp;
using Xunit;

namespace Maps.Common.Tests
{
    /// <summary>A fact that OpenCV can run: its native runtime is served for x64 alone.</summary>
    public sealed class X64FactAttribute : FactAttribute
    {
        public X64FactAttribute()
        {
            // Setting Skip makes xunit report the fact as skipped on any architecture other than
            // x64.
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                Skip = "OpenCvSharp's native runtime is served for linux-x64 alone";
            }
        }
    }

    public class OpenCvTests
    {
        /// <summary>Smoothed noise: a texture with features everywhere.</summary>
        private static Mat Texture(int width, int height, int seed)
        {
            var image = new Mat(height, width, MatType.CV_8UC1);
            var random = new Random(seed);
            var pixels = new byte[width * height];
            // The fixed seed makes the noise, and so every planted shift, the same on each run.
            // The Gaussian blur then smooths single-pixel noise.
            random.NextBytes(pixels);
            Marshal.Copy(pixels, 0, image.Data, pixels.Length);
            Cv2.GaussianBlur(image, image, new Size(5, 5), 1.5);
            return image;
        }

        [X64Fact]
        public void PhaseCorrelationFindsAPlantedShift()
        {
            using (var folder = new TestFolder())
            using (var search = Texture(128, 128, 1))
            using (var pattern = new Mat(search, new Rect(32 + 5, 32 - 3, 64, 64)))
            {
                search.SaveImage(folder.File("search.png"));
                pattern.SaveImage(folder.File("pattern.png"));

                var shift = new OpenCV.OpenCV().PhaseCorrelate(folder.File("pattern.png"), folder.File("search.png"));

                // Precision 0 rounds both values to whole pixels before comparing.
                Assert.Equal(5, shift.X, 0);
                Assert.Equal(-3, shift.Y, 0);
            }
        }

        [X64Fact]
        public void FeatureMatchingFindsAPlantedRotationAndAlignsTheSearchImage()
        {
            using (var folder = new TestFolder())
            using (var pattern = Texture(300, 300, 2))
            using (var rotation = Cv2.GetRotationMatrix2D(new Point2f(150, 150), 10, 1))
            using (var rotated = new Mat())
            {
                // The search image is the pattern rotated 10 degrees about its centre, at the same
                // size.
                Cv2.WarpAffine(pattern, rotated, rotation, pattern.Size());
                pattern.SaveImage(folder.File("pattern.png"));
                rotated.SaveImage(folder.File("search.png"));

                var offset = new OpenCV.OpenCV().MatchFeatureAndOverwrite(folder.File("pattern.png"), folder.File("search.png"), 1000, 31);

                // Only the magnitude of the found rotation is checked, not its sign.
                Assert.Equal(10, Math.Abs(offset.ROffset), 0);
                // A missing pattern file ends in the same not-enough-points exception as a failed
                // match.
                var missing = Assert.Throws<Exception>(() => new OpenCV.OpenCV().MatchFeatureAndOverwrite(folder.File("missing.png"), folder.File("search.png"), 1000, 31));
                Assert.Equal("Not enough good points to perform match.", missing.Message);
            }
        }

        [X64Fact]
        public void AFocusStackOfTwoHalfSharpImagesMergesIntoOneOfTheSameSize()
        {
            using (var folder = new TestFolder())
            using (var sharp = Texture(120, 80, 3))
            using (var blurred = new Mat())
            {
                // Each input is blurred except one sharp half, the left half in one image and the
                // right in the other, so a merge must take each half from a different image.
                Cv2.GaussianBlur(sharp, blurred, new Size(15, 15), 6);
                var left = blurred.Clone();
                new Mat(sharp, new Rect(0, 0, 60, 80)).CopyTo(new Mat(left, new Rect(0, 0, 60, 80)));
                var right = blurred.Clone();
                new Mat(sharp, new Rect(60, 0, 60, 80)).CopyTo(new Mat(right, new Rect(60, 0, 60, 80)));
                Cv2.CvtColor(left, left, ColorConversionCodes.GRAY2BGR);
                Cv2.CvtColor(right, right, ColorConversionCodes.GRAY2BGR);
                left.SaveImage(folder.File("left.png"));
                right.SaveImage(folder.File("right.png"));

                var openCv = new OpenCV.OpenCV();
                openCv.MergeFocusStack(new List<string> { folder.File("left.png"), folder.File("right.png") }, folder.File("merged.png"));

                Assert.Equal(new Size(120, 80), openCv.GetImageSize(folder.File("merged.png")));
            }
        }

        [X64Fact]
        public void ImagesAreRotatedAndResizedInPlace()
        {
            using (var folder = new TestFolder())
            using (var image = Texture(100, 50, 4))
            {
                var file = folder.File("image.png");
                image.SaveImage(file);
                var openCv = new OpenCV.OpenCV();

                // Rotating by 90 turns 100x50 into 50x100. The saved pixels must equal OpenCV's
                // counterclockwise rotation exactly, with an infinity norm of 0.
                openCv.RotateImageKeepData(file, 90);
                Assert.Equal(new Size(50, 100), openCv.GetImageSize(file));
                using (var turned = new Mat())
                using (var saved = Cv2.ImRead(file, ImreadModes.Unchanged))
                {
                    Cv2.Rotate(image, turned, RotateFlags.Rotate90Counterclockwise);
                    Assert.Equal(0, Cv2.Norm(turned, saved, NormTypes.INF));
                }

                // BloatImage and ResizeImage each overwrite the file at the requested size.
                // ResizeImage takes a System.Drawing size.
                openCv.BloatImage(file, new Size(55, 103));
                Assert.Equal(new Size(55, 103), openCv.GetImageSize(file));

                openCv.ResizeImage(file, new System.Drawing.Size(20, 30));
                Assert.Equal(new Size(20, 30), openCv.GetImageSize(file));
            }
        }

        [X64Fact]
        public void ThePatternFinderFindsTwoPlantedCopiesOneRotated()
        {
            using (var folder = new TestFolder())
            using (var pattern = new Mat(48, 48, MatType.CV_8UC1, new Scalar(40)))
            using (var search = new Mat(320, 320, MatType.CV_8UC1, new Scalar(40)))
            {
                // Two bars form an L and a mid-grey dot sits in the opposite corner, so the
                // pattern has no rotational symmetry and a 90-degree copy can be told apart.
                Cv2.Rectangle(pattern, new Rect(6, 6, 10, 36), new Scalar(230), -1);
                Cv2.Rectangle(pattern, new Rect(6, 6, 34, 10), new Scalar(230), -1);
                Cv2.Circle(pattern, new Point(32, 32), 6, new Scalar(150), -1);
                // One copy goes in unrotated at (60, 70) and one turned 90 degrees clockwise at
                // (200, 180). Their centres, (84, 94) and (224, 204), are the middles of the
                // ranges asserted below.
                pattern.CopyTo(new Mat(search, new Rect(60, 70, 48, 48)));
                using (var rotated = new Mat())
                {
                    Cv2.Rotate(pattern, rotated, RotateFlags.Rotate90Clockwise);
                    rotated.CopyTo(new Mat(search, new Rect(200, 180, 48, 48)));
                }
                pattern.SaveImage(folder.File("pattern.png"));
                search.SaveImage(folder.File("search.png"));
                var finder = new PatternImageFinder();
                var progress = new List<double>();
                finder.ProgressPercentChanged = (s, p) => progress.Add(p);

                // Rotation is searched from -120 to 120 degrees with a starting step of 6, for at
                // most 2 locations.
                var found = finder.Run(folder.File("search.png"), folder.File("pattern.png"),
                    new PatternImageFinderParameters(maxLocations: 2, rotationStart: -120, rotationStop: 120, startRotationStep: 6), CancellationToken.None);

                Assert.Equal(2, found.Count);
                // Sorting by X separates the two copies without relying on the finder's order.
                var first = found.OrderBy(f => f.X).First();
                var second = found.OrderBy(f => f.X).Last();
                Assert.InRange(first.X, 80, 88);
                Assert.InRange(first.Y, 90, 98);
                Assert.InRange(second.X, 220, 228);
                Assert.InRange(second.Y, 200, 208);
                Assert.Equal(90, Math.Abs(second.Rotation), 5);
                Assert.Equal(100, progress.Last());

                var cancelled = new CancellationTokenSource();
                // A token cancelled before Run starts yields an empty result.
                cancelled.Cancel();
                Assert.Empty(new PatternImageFinder().Run(folder.File("search.png"), folder.File("pattern.png"), new PatternImageFinderParameters(), cancelled.Token));
            }
        }
    }
}
