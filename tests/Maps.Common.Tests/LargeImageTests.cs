/*
 * Tests cover the large-image layer: an in-memory large image, a file-backed stream image written
 * in tiles and reopened, pixel-format and encoding conversions, a bounds checker, grey-to-colour
 * transparency and a metadata TIFF tag. Gradient builds an 8-bit grey image with a predictable
 * pattern. Pixels copies an image's bytes out row stride by row stride. Together they let expected
 * and actual images be compared byte for byte. File-based facts work inside a TestFolder that
 * lives for one using block.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using Maps.Common.LargeImage;
using Maps.Common.Utils;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Xunit;

namespace Maps.Common.Tests
{
    public class LargeImageTests
    {
        /// <summary>An 8-bit grey image whose pixel (x, y) is (x + 10 * y) mod 256, plus start.</summary>
        internal static RawImage Gradient(int width, int height, int start = 0)
        {
            var image = new RawImage(width, height, RawImage.Encoding.UInteger, 8, RawImage.Access.ReadWrite);
            var pixels = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Pixel i sits at column i % width and row i / width, and the byte cast wraps the
                // sum. For example, width 10, start 7 and i = 12 give 7 + 2 + 10 = 19.
                pixels[i] = (byte)(start + i % width + 10 * (i / width));
            }
            // The whole buffer is copied as one block, which lines up with the pixels only while
            // the image's rows are width bytes apart.
            Marshal.Copy(pixels, 0, image.GetWriteAccess<byte>().Ptr(), pixels.Length);
            return image;
        }

        internal static byte[] Pixels(RawImage image)
        {
            // StrideY * Height takes every row including any padding bytes, so images compare
            // equal only when their padding matches too.
            var pixels = new byte[image.Descriptor.StrideY * image.Descriptor.Height];
            Marshal.Copy(image.GetReadAccess<byte>().Ptr(), pixels, 0, pixels.Length);
            return pixels;
        }

        [Fact]
        public void ALargeRawImageGivesBackWhatItWasSetWithAndRejectsOutsideRegions()
        {
            var large = new LargeRawImageFactory().Create(new Size(40, 30), PixelFormat.Format8bppIndexed);
            using (var part = Gradient(10, 5, 7))
            {
                // The 10x5 gradient lands at column 20, row 10 of the 40x30 image, and reading the
                // same rectangle back must return identical bytes.
                large.SetImageData(20, 10, part);
                using (var back = large.GetImageData(new Rectangle(20, 10, 10, 5)))
                {
                    Assert.Equal(Pixels(part), Pixels(back));
                }
            }
            using (var corner = large.GetImageData(19, 9, 2, 2))
            {
                // A 2x2 read at (19, 9) straddles the part's top-left corner. Three pixels were
                // never set and read 0; the fourth is the part's first pixel, start value 7.
                Assert.Equal(new byte[] { 0, 0, 0, 7 }, Pixels(corner));
            }
            // Columns 35..44 pass the 40-pixel width, so the read is refused. A 24-bit BGR part is
            // refused by the 8-bit image.
            Assert.Throws<ArgumentOutOfRangeException>(() => large.GetImageData(35, 0, 10, 10));
            Assert.Throws<ArgumentException>(() => large.SetImageData(0, 0, new RawImage(2, 2, RawImage.Encoding.BGR, 24, RawImage.Access.ReadWrite)));
            Assert.Equal(20, large.GetPreview(20).Descriptor.Width);
        }

        [Fact]
        public void ALargeStreamImageWrittenInTilesIsReadBackAfterReopening()
        {
            using (var folder = new TestFolder())
            {
                var file = folder.File("scan.limg");
                using (var source = Gradient(64, 48))
                {
                    // The 64x48 image is filled as six 32x16 tiles. The writer is disposed after
                    // the loops, before CreateFrom reopens the file.
                    using (var image = LargeStreamImage.CreateNew(file, 64, 48, RawImage.Encoding.UInteger, 8))
                        for (int y = 0; y < 48; y += 16)
                            for (int x = 0; x < 64; x += 32)
                                image.SetImageData(x, y, ImageUtilities.CopySubImage(source, new Rectangle(x, y, 32, 16)));

                    var reopened = LargeStreamImage.CreateFrom(file);
                    Assert.Equal(64, reopened.Width);
                    Assert.Equal(RawImage.Encoding.UInteger, reopened.Encoding);
                    // The 40x30 window at (5, 7) crosses tile borders and must match the same
                    // window cut from the source.
                    Assert.Equal(Pixels(ImageUtilities.CopySubImage(source, new Rectangle(5, 7, 40, 30))), Pixels(reopened.GetImageData(5, 7, 40, 30)));
                    var preview = reopened.GetPreview(16);
                    Assert.Equal(16, preview.Descriptor.Width);
                    // A 16-wide preview keeps the 64:48 aspect, giving 16x12. Its second pixel is
                    // 4, the source value at column 4 of row 0.
                    Assert.Equal(12, preview.Descriptor.Height);
                    Assert.Equal(4, Pixels(preview)[1]);
                    // Switching to Rescale mode still yields the requested preview width.
                    reopened.PreviewMode = LargeStreamImage.ScalingMode.Rescale;
                    Assert.Equal(16, reopened.GetPreview(16).Descriptor.Width);
                    reopened.Close();

                    var raw = folder.File("plain_64x48.raw");
                    File.WriteAllBytes(raw, Pixels(source));
                    // The headerless file carries its size only in its name. The descriptor is
                    // assumed as 8-bit from that, and the bytes come back unchanged. A name
                    // without a size makes AssumeDescriptor throw.
                    var assumed = LargeStreamImage.CreateFrom(raw);
                    Assert.Equal(48, assumed.Height);
                    Assert.Equal(8, assumed.BitDepth);
                    Assert.Equal(Pixels(source), Pixels(assumed.GetImageData(0, 0, 64, 48)));
                    assumed.Close();
                }
                Assert.Throws<Exception>(() => LargeStreamImage.AssumeDescriptor("noSize.raw", 10));
            }
        }

        [Fact]
        public void FormatsMapToEncodingsAndBackAndRangesAreChecked()
        {
            // Format24bppRgb maps to an encoding and bit depth that map back to the same format.
            // The int type maps to a 16-bit encoding that maps back to int.
            LargeImageTypeConversion.ToEncoding(PixelFormat.Format24bppRgb, out var encoding, out var bits);
            Assert.Equal(PixelFormat.Format24bppRgb, LargeImageTypeConversion.ToPixelFormat(encoding, bits));
            LargeImageTypeConversion.ToEncoding(typeof(int), out encoding, out bits);
            Assert.Equal(16, bits);
            Assert.Equal(typeof(int), LargeImageTypeConversion.ToPixelType(encoding, bits));
            // An image of uint made by the stream factory reports 32 bits per pixel.
            Assert.Equal(32, new LargeStreamImageFactory(new MemoryStream()).Create<uint>(new Size(4, 2)).GetImageData(0, 0, 4, 2).Descriptor.Bits);
            // 48-bit RGB has no raw encoding, and the raw factory refuses 64-bit ARGB.
            Assert.False(LargeImageTypeConversion.CanConvertToRawImage(PixelFormat.Format48bppRgb));
            Assert.Throws<NotSupportedException>(() => new LargeRawImageFactory().Create(new Size(2, 2), PixelFormat.Format64bppArgb));

            var image = new LargeRawImageFactory().Create<byte>(new Size(100, 50));
            var checker = new LargeImageRangeChecker(image);
            // The full 100x50 area passes, but shifting it one column ends it at x 101. Rows
            // 45..54 run past the height of 50 and throw.
            Assert.True(checker.CheckRange(new Rectangle(0, 0, 100, 50)));
            Assert.False(checker.CheckRange(new Rectangle(1, 0, 100, 50)));
            Assert.Throws<ArgumentOutOfRangeException>(() => checker.ThrowIfExceedingImageBounds(new Rectangle(0, 45, 10, 10), "area"));
        }

        [Fact]
        public void TransparentHelperColoursAGreyImage()
        {
            using (var grey = Gradient(4, 1, 100))
            {
                // Grey values 100..103 are coloured red with limits 101/255 and 102/255. Each
                // output pixel is four bytes, so pixel 3 starts at byte 12.
                var rgba = new TransparentHelper().MakeTransparent(grey, TransparentColor.Red, 101 / 255f, 102 / 255f);
                var pixels = Pixels(rgba);
                var alpha = TransparentColor.Red.Alpha;
                // Pixel 0 (100) lies below the lower limit and comes out black with the colour's
                // alpha. Pixel 3 (103) lies above the upper limit: its first byte is 255 scaled by
                // alpha and its second is 0.
                Assert.Equal(new byte[] { 0, 0, 0, alpha }, new[] { pixels[0], pixels[1], pixels[2], pixels[3] });
                Assert.Equal((byte)(255 * alpha / 255), pixels[12]);
                Assert.Equal(0, pixels[13]);
                // An image that is already four-channel is rejected.
                Assert.Throws<ArgumentException>(() => new TransparentHelper().MakeTransparent(rgba, TransparentColor.Red, 0, 1));
            }

            // 60000 stretched over 16383..65535 gives 65535 * 43617 / 49152 = 58155.
            using (var grey16 = new RawImage(1, 1, RawImage.Encoding.UInteger, 16, RawImage.Access.ReadWrite))
            {
                Marshal.Copy(BitConverter.GetBytes((ushort)60000), 0, grey16.GetWriteAccess<byte>().Ptr(), 2);
                var red = Pixels(new TransparentHelper().MakeTransparent(grey16, TransparentColor.Red, 0.25f, 1))[0];
                // The stretched value is then scaled by the red multiplier over 65535 to give the
                // first output byte.
                Assert.Equal(58155 * TransparentColor.Red.RedMultiplierInt / 65535, red);
            }
        }

        [Fact]
        public void RendarioMetadataIsWrittenToAndReadFromATiffTag()
        {
            using (var folder = new TestFolder())
            {
                var file = folder.File("tagged.tif");
                // This writes a minimal 2x2 8-bit grey TIFF that has no metadata tag yet.
                using (var tiff = Tiff.Open(file, "w"))
                {
                    tiff.SetWidth(2);
                    tiff.SetHeight(2);
                    tiff.SetBitsPerSample(8);
                    tiff.SetSamplesPerPixel(1);
                    tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    tiff.WriteScanline(new byte[2], 0);
                    tiff.WriteScanline(new byte[2], 1);
                }
                // Reading before the tag exists throws TiffTagNotFoundException instead of
                // returning empty metadata.
                Assert.Throws<TiffTagNotFoundException>(() => RendarioMetaDataAccess.GetRendarioTiffTagXml(file));

                var metadata = new MetadataQuantified();
                metadata.Entries["PixelSize"] = "1.5e-9";
                // The entry is written into the existing file's tag and reads back as the same
                // string.
                RendarioMetaDataAccess.SetRendarioTiffTagXml(file, metadata);

                Assert.Equal("1.5e-9", RendarioMetaDataAccess.GetRendarioTiffTagXml(file).Entries["PixelSize"]);
            }
        }
    }
}
