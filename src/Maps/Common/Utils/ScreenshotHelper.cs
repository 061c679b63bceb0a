/*
 * Captures each connected screen into its own bitmap and saves it to a folder. File names come
 * from formatting a pattern with the screen's index, and the image format comes from the pattern's
 * extension. Returns the paths in screen order.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Maps.Common.Utils
{
    public static class ScreenShotHelper
    {
        #region private fields
        /// <summary>
        /// {0} is replaced with the zero-based screen index.
        /// </summary>
        private const string defaultFilePattern = "screenshot ({0}).tif";
        #endregion // private

        public static List<string> SaveAndTakeAllScreensScreenShot(string saveFolder, string fileNamePattern = "") 
        {
            var retFileName = new List<string>();
            if(string.IsNullOrEmpty(fileNamePattern))
            {
                fileNamePattern = defaultFilePattern;
            }
            var screenCnt = 0;
            foreach (Screen screen in Screen.AllScreens)
            {
                // For each screen, create a new Bitmap (32-bit RGB)
                using (Bitmap printscreen = new Bitmap(screen.Bounds.Width, screen.Bounds.Height, PixelFormat.Format32bppArgb))
                {
                    // Then create a new graphics object using the contents of this image
                    using (Graphics capturegraphics = Graphics.FromImage(printscreen))
                    {
                        // Copies the screen's area, starting at its desktop position, to the
                        // bitmap's origin.
                        capturegraphics.CopyFromScreen(screen.Bounds.X, screen.Bounds.Y, 0, 0, screen.Bounds.Size, CopyPixelOperation.SourceCopy);

                        // And save the image to file
                        fileNamePattern = fileNamePattern.Trim();
                        // The counter rises once per screen, so the default pattern gives
                        // "screenshot (0).tif", then "screenshot (1).tif" and so on.
                        var path = Path.Combine(saveFolder, string.Format(fileNamePattern, screenCnt++));
                        // The image is saved only when the trimmed pattern is non-empty; the path
                        // is added to the result either way.
                        if (fileNamePattern.Length > 0)
                        {
                            // The extension is lower-cased, so ".PNG" also matches; any other
                            // extension falls to Save(path) with no format given.
                            var ext = Path.GetExtension(fileNamePattern).ToLower();
                            switch (ext)
                            {
                                case ".png":
                                    printscreen.Save(path, ImageFormat.Png);
                                    break;
                                case ".tif":
                                case ".tiff":
                                    printscreen.Save(path, ImageFormat.Tiff);
                                    break;
                                case ".bmp":
                                    printscreen.Save(path, ImageFormat.Bmp);
                                    break;
                                case ".jpg":
                                case ".jpeg":
                                    printscreen.Save(path, ImageFormat.Jpeg);
                                    break;
                                default:
                                    printscreen.Save(path);
                                    break;
                            }
                        }
                        retFileName.Add(path);
                    }
                }
            }
            return retFileName;
        }
    }
}
