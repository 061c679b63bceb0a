/*
 * Maps image coordinates onto tiles held by an ITileImageProvider and composes or updates regions
 * across them. The constructor finds the full-size level; reads add the origin to the rectangle,
 * walk the covered tiles with ForEachTile and copy their overlaps into a bitmap the provider
 * creates, and Paint scales that when the level does not match. DrawImage writes full-size tiles
 * first, then rebuilds each coarser level from the one above it. A text file stores the image and
 * tile sizes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Maps.Common.Utils;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Maps.Common.Pyramid
{
    /// <summary>
    /// A large image kept as a pyramid of tiles by an <see cref="ITileImageProvider"/>, numbered
    /// as the providers number them: level 0 is the level where the whole image fits in one tile,
    /// each level above doubles the one below, and the highest level holds the image at full size.
    /// Image pixel (0, 0) lies at <c>origin</c> of the full-size level.
    /// </summary>
    public class ImagePyramid : IDisposable
    {
        /// <summary>Tiles are PNG files, one folder per level.</summary>
        public const string DefaultTilePathTemplate = "{l}/{c}_{r}.png";

        /// <summary>The coarsest level for which the computed providers keep halved copies of their topmost tile.</summary>
        public const int HighestTileLevel = -3;

        private const string DefinitionFileName = "pyramid.txt";

        /// <summary>
        /// Creates, checks, loads, saves and scales the tiles; Dispose disposes it when it is
        /// IDisposable.
        /// </summary>
        private readonly ITileImageProvider tileImageProvider;
        /// <summary>
        /// Added to every requested rectangle, so image pixel (0, 0) lands here in full-size level
        /// pixels.
        /// </summary>
        private readonly Point origin;
        /// <summary>
        /// Number of halvings from full size down to a level that fits in one tile, which is also
        /// the index of the full-size level.
        /// </summary>
        private readonly int fullSizeLevel;
        private bool disposed;

        /// <summary>What a definition file holds.</summary>
        public class PyramidParameters
        {
            public Size ImageSize { get; set; }
            public Size TileSize { get; set; }
        }

        public ImagePyramid(Size tileSize, Point origin, Size imageSize, ITileImageProvider tileImageProvider)
        {
            TileSize = tileSize;
            ImageSize = imageSize;
            this.origin = origin;
            this.tileImageProvider = tileImageProvider;

            // Counts halvings until the last covered pixel, origin plus size minus one, falls
            // inside the first tile both ways. With 256 x 256 tiles, origin (0, 0) and a 1000 x
            // 600 image, 999 needs two halvings to reach 249, so the full-size level is 2.
            int halvings = 0;
            while (((origin.X + imageSize.Width - 1) >> halvings) >= tileSize.Width || ((origin.Y + imageSize.Height - 1) >> halvings) >= tileSize.Height)
            {
                halvings++;
            }
            fullSizeLevel = halvings;
        }

        public Size TileSize { get; }

        public Size ImageSize { get; }

        /// <summary>The parameters in the definition file at the path; null when there is none.</summary>
        public static PyramidParameters ReadDefinitionFile(string path)
        {
            string file = Path.Combine(path, DefinitionFileName);
            if (!File.Exists(file))
            {
                return null;
            }
            var parameters = new PyramidParameters();
            foreach (var line in File.ReadAllLines(file))
            {
                // Only lines with exactly one '=' are read; a value needs two comma-separated
                // integers or int.Parse or the index throws, and unknown keys are parsed and then
                // ignored.
                var parts = line.Split('=');
                if (parts.Length != 2)
                {
                    continue;
                }
                var numbers = parts[1].Split(',');
                var size = new Size(int.Parse(numbers[0], CultureInfo.InvariantCulture), int.Parse(numbers[1], CultureInfo.InvariantCulture));
                if (parts[0].Trim() == "ImageSize")
                {
                    parameters.ImageSize = size;
                }
                else if (parts[0].Trim() == "TileSize")
                {
                    parameters.TileSize = size;
                }
            }
            return parameters;
        }

        public void WriteDefinitionFiles(string path)
        {
            // CreateDirectory does nothing when the folder exists. The origin is not stored, only
            // the two sizes in the form ReadDefinitionFile parses.
            Directory.CreateDirectory(path);
            File.WriteAllLines(Path.Combine(path, DefinitionFileName), new[]
            {
                string.Format(CultureInfo.InvariantCulture, "ImageSize={0},{1}", ImageSize.Width, ImageSize.Height),
                string.Format(CultureInfo.InvariantCulture, "TileSize={0},{1}", TileSize.Width, TileSize.Height)
            });
        }

        /// <summary>The region of the image at full size, composed from the full-size level's tiles.</summary>
        public System.Drawing.Image ReadImage(Rectangle rect)
        {
            return ReadLevel(fullSizeLevel, Offset(rect));
        }

        /// <summary>The region as a WPF image.</summary>
        public BitmapSource CopyRect(Rectangle rect)
        {
            // BitmapSource.Create copies the locked pixels, so the bitmap can be disposed once the
            // frozen result exists.
            using (var bitmap = ReadLevel(fullSizeLevel, Offset(rect)))
            {
                return ImageUtilities.GetBitmapSource(bitmap);
            }
        }

        /// <summary>
        /// The region at the given size, read from the coarsest level that still has at least
        /// that many pixels.
        /// </summary>
        public System.Drawing.Image Paint(Rectangle rect, Size size)
        {
            // Halves while the next coarser level would still be at least the requested size both
            // ways, stopping at level 0. A 1000 x 600 rect asked for at 200 x 100 with
            // fullSizeLevel 2 halves twice, to 250 x 150, and reads level 0.
            int halvings = 0;
            while (halvings < fullSizeLevel && rect.Width >> (halvings + 1) >= size.Width && rect.Height >> (halvings + 1) >= size.Height)
            {
                halvings++;
            }
            var area = Offset(rect);
            // Left and top round down and right and bottom round up, so the level area covers
            // every pixel of the region; a right edge of 1001 after two halvings becomes (1001 +
            // 3) >> 2 = 251.
            var levelArea = Rectangle.FromLTRB(area.Left >> halvings, area.Top >> halvings, (area.Right + (1 << halvings) - 1) >> halvings, (area.Bottom + (1 << halvings) - 1) >> halvings);
            var region = ReadLevel(fullSizeLevel - halvings, levelArea);
            // The caller owns the returned bitmap; when scaling is needed the unscaled one is
            // disposed here instead.
            if (region.Size == size)
            {
                return region;
            }
            using (region)
            {
                return ScaleNearest(region, size);
            }
        }

        /// <summary>
        /// Draws the image into the region, saves the full-size tiles it covers through the provider
        /// and refreshes the tiles of the coarser levels below them. Each tile is the provider's
        /// own, drawn under a lock on it and saved as that instance.
        /// </summary>
        public void DrawImage(BitmapSource image, Rectangle destRect)
        {
            var source = tileImageProvider.ConvertDrawnImageToOwnFormat(image);
            // Rounded up, so a format under eight bits still counts as one byte per pixel.
            int bytesPerPixel = (source.Format.BitsPerPixel + 7) / 8;
            // Clipped to the converted image's size before the origin is added, so the copied
            // width and height never exceed the source.
            var dest = Offset(new Rectangle(destRect.Location, new Size(Math.Min(destRect.Width, source.PixelWidth), Math.Min(destRect.Height, source.PixelHeight))));

            ForEachTile(dest, (column, row, tileRect) =>
            {
                var overlap = Rectangle.Intersect(dest, tileRect);
                DrawIntoTile(fullSizeLevel, column, row, data =>
                {
                    // Byte offset of the overlap's top-left corner within the locked tile; the
                    // buffer size passed on is what remains of the tile after it.
                    int offset = (overlap.Y - tileRect.Y) * data.Stride + (overlap.X - tileRect.X) * bytesPerPixel;
                    source.CopyPixels(new Int32Rect(overlap.X - dest.X, overlap.Y - dest.Y, overlap.Width, overlap.Height),
                        data.Scan0 + offset, data.Stride * data.Height - offset, data.Stride);
                });
            });

            // Levels are rebuilt from fullSizeLevel - 1 down to 0, since each reads the level
            // above it, which must already hold the new pixels.
            var changed = dest;
            for (int level = fullSizeLevel - 1; level >= 0; level--)
            {
                // Halves the changed area, rounding outward: columns 3 to 7, right edge exclusive,
                // become 1 to 4.
                changed = Rectangle.FromLTRB(changed.Left / 2, changed.Top / 2, (changed.Right + 1) / 2, (changed.Bottom + 1) / 2);
                int finerLevel = level + 1;
                ForEachTile(changed, (column, row, tileRect) =>
                {
                    // Each coarser tile is rebuilt from the 2 x 2 block of finer tiles under it,
                    // read as one bitmap through ReadLevel.
                    using (var block = ReadLevel(finerLevel, new Rectangle(2 * tileRect.X, 2 * tileRect.Y, 2 * TileSize.Width, 2 * TileSize.Height)))
                    {
                        var data = block.LockBits(new Rectangle(Point.Empty, block.Size), ImageLockMode.ReadOnly, block.PixelFormat);
                        BitmapSource halved;
                        try
                        {
                            // The provider scales the block to one tile in its own format; the
                            // block is unlocked whether or not this throws.
                            halved = tileImageProvider.PixelsToScaledBitmapSource(block.Size, TileSize, tileImageProvider.Format,
                                data.Scan0, data.Stride * data.Height, data.Stride, block.Palette);
                        }
                        finally
                        {
                            block.UnlockBits(data);
                        }
                        // Int32Rect.Empty copies the whole halved image over the tile.
                        DrawIntoTile(level, column, row, data => halved.CopyPixels(Int32Rect.Empty, data.Scan0, data.Stride * data.Height, data.Stride));
                    }
                });
            }
        }

        private void DrawIntoTile(int level, int column, int row, Action<BitmapData> draw)
        {
            using (var reference = tileImageProvider.GetImage(level, column, row))
            {
                // Locks on the tile bitmap itself, the object ReadLevel also locks on, so drawing
                // and reading one provider instance never run at the same time.
                lock (reference.Resource)
                {
                    var data = reference.Resource.LockBits(new Rectangle(Point.Empty, reference.Resource.Size), ImageLockMode.ReadWrite, reference.Resource.PixelFormat);
                    try
                    {
                        draw(data);
                    }
                    finally
                    {
                        // Unlocked in finally even if drawing throws; in that case the save below
                        // is skipped.
                        reference.Resource.UnlockBits(data);
                    }
                }
                tileImageProvider.SaveImage(reference.Resource, level, column, row);
            }
        }

        private Rectangle Offset(Rectangle rect)
        {
            // Rectangle is a struct, so only this copy moves and the caller's value is unchanged.
            rect.Offset(origin);
            return rect;
        }

        private void ForEachTile(Rectangle area, Action<int, int, Rectangle> action)
        {
            // Empty or inverted areas visit no tiles.
            if (area.Width <= 0 || area.Height <= 0)
            {
                return;
            }
            // Starts at the tile holding the top-left pixel and goes on while a tile starts before
            // the exclusive bottom or right edge; with 256-pixel tiles, x 100 to 300 visits
            // columns 0 and 1. Tiles are passed whole, so callers intersect them with the area.
            for (int row = area.Top / TileSize.Height; row * TileSize.Height < area.Bottom; row++)
            {
                for (int column = area.Left / TileSize.Width; column * TileSize.Width < area.Right; column++)
                {
                    action(column, row, new Rectangle(column * TileSize.Width, row * TileSize.Height, TileSize.Width, TileSize.Height));
                }
            }
        }

        /// <summary>The area of the level, in that level's pixels, composed from its tiles; missing tiles stay blank.</summary>
        private Bitmap ReadLevel(int level, Rectangle area)
        {
            // The provider decides the pixel format and starting content; tiles reported as
            // DoesNotExist are skipped, leaving that part as created.
            var result = tileImageProvider.CreateImage(area.Size);
            ForEachTile(area, (column, row, tileRect) =>
            {
                if (tileImageProvider.CheckImage(level, column, row) == ImageCacheState.DoesNotExist)
                {
                    return;
                }
                using (var reference = tileImageProvider.GetImage(level, column, row))
                {
                    lock (reference.Resource)
                    {
                        var overlap = Rectangle.Intersect(area, tileRect);
                        CopyPixels(reference.Resource, new Point(overlap.X - tileRect.X, overlap.Y - tileRect.Y),
                            result, new Point(overlap.X - area.X, overlap.Y - area.Y), overlap.Size);
                    }
                }
            });
            return result;
        }

        private static void CopyPixels(Bitmap source, Point sourcePoint, Bitmap target, Point targetPoint, Size size)
        {
            int bytesPerPixel = System.Drawing.Image.GetPixelFormatSize(source.PixelFormat) / 8;
            var sourceData = source.LockBits(new Rectangle(sourcePoint, size), ImageLockMode.ReadOnly, source.PixelFormat);
            var targetData = target.LockBits(new Rectangle(targetPoint, size), ImageLockMode.WriteOnly, target.PixelFormat);
            try
            {
                // Rows go through a managed buffer one at a time because source and target strides
                // can differ; the source's pixel size is used for both.
                var row = new byte[size.Width * bytesPerPixel];
                for (int y = 0; y < size.Height; y++)
                {
                    Marshal.Copy(sourceData.Scan0 + y * sourceData.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, targetData.Scan0 + y * targetData.Stride, row.Length);
                }
            }
            finally
            {
                source.UnlockBits(sourceData);
                target.UnlockBits(targetData);
            }
        }

        private Bitmap ScaleNearest(Bitmap source, Size size)
        {
            var result = tileImageProvider.CreateImage(size);
            int bytesPerPixel = System.Drawing.Image.GetPixelFormatSize(source.PixelFormat) / 8;
            var sourceData = source.LockBits(new Rectangle(Point.Empty, source.Size), ImageLockMode.ReadOnly, source.PixelFormat);
            var targetData = result.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.WriteOnly, result.PixelFormat);
            try
            {
                var sourceRow = new byte[sourceData.Stride];
                var targetRow = new byte[size.Width * bytesPerPixel];
                for (int y = 0; y < size.Height; y++)
                {
                    // Nearest neighbour: target row y reads source row y * sourceHeight /
                    // targetHeight, truncated and computed in long, and columns likewise; scaling
                    // 250 wide to 200, target x 199 takes source x 248.
                    Marshal.Copy(sourceData.Scan0 + (int)((long)y * source.Height / size.Height) * sourceData.Stride, sourceRow, 0, sourceRow.Length);
                    for (int x = 0; x < size.Width; x++)
                    {
                        Array.Copy(sourceRow, (int)((long)x * source.Width / size.Width) * bytesPerPixel, targetRow, x * bytesPerPixel, bytesPerPixel);
                    }
                    Marshal.Copy(targetRow, 0, targetData.Scan0 + y * targetData.Stride, targetRow.Length);
                }
            }
            finally
            {
                source.UnlockBits(sourceData);
                result.UnlockBits(targetData);
            }
            return result;
        }

        public void Dispose()
        {
            if (!disposed)
            {
                (tileImageProvider as IDisposable)?.Dispose();
                disposed = true;
            }
        }
    }
}
