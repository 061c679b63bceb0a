/*
 * Works out a scale bar's layout in pixels from an image size and the physical width of one pixel,
 * then draws it with GDI+. CalculateScalebarProperties makes the bar about a quarter of the image
 * width and rounds its physical length down. It shrinks the bar to match, then returns the points,
 * stroke width, label and font as a ScalebarProperties. DrawScalebar draws these at a given
 * top-left corner, using pens and brushes from a ScalebarDrawingTools, and restores the Graphics
 * state afterwards. GetScalebarBRRectangleInImage returns the rectangle that puts the background
 * in an image's bottom-right corner.
 */
using Rendario.Types;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace Maps.Common.Utils
{
    public static class ScalebarHelper
    {
        public static ScalebarProperties CalculateScalebarProperties(Size imageSize, double pixelWidth, bool resizeScalebarForBigImage, Font textFont = null)
        {
            var arrowHeight = 6; // + - of the end vertical arrows
            var margin = 6; // around the scale bar and the text
            var barHeight = 7;
            var shadowUpperLeftOffset = 1; // shadow offset is 1 pixel to the upper left
            var minImageWidth = 50;
            // This value is both the label's font size in pixels and the height reserved for the
            // label.
            var pointsPerModelPixel = SystemFonts.DefaultFont.SizeInPoints * 2; // (96dpi/72dpi)

            // adjust for big images
            if (resizeScalebarForBigImage)
            {
                // Width counts three quarters as much as height, and sizes scale by imageScale /
                // 800 above 800. Example: 1600×1200 gives (1200 + 1200) / 2 = 1200, a factor of
                // 1.5. That makes barHeight (int)10.5 = 10, arrowHeight and margin ceil(9) = 9 and
                // the stroke offset ceil(1.5) = 2.
                var imageScale = (0.75f * imageSize.Width + imageSize.Height) / 2f;
                if (imageScale > 800)
                {
                    pointsPerModelPixel *= imageScale / 800f;
                    barHeight = (int)(barHeight * imageScale / 800);
                    arrowHeight = (int)Math.Ceiling(arrowHeight * imageScale / 800);
                    margin = (int)Math.Ceiling(margin * imageScale / 800);
                    shadowUpperLeftOffset = (int)Math.Ceiling(shadowUpperLeftOffset * imageScale / 800);
                }
            }

            // calculate the size of the space that we can use for the scale bar
            var barWidth = imageSize.Width / 4 - 2 * arrowHeight;
            // Continuing the example, 1600 / 4 − 2 × 9 = 382 pixels; narrow images are held to at
            // least 50 pixels.
            barWidth = barWidth < minImageWidth ? minImageWidth : barWidth;
            var barSize = new Size(barWidth, barHeight);
            // pixelWidth is taken as metres per pixel, so the bar's physical size is its pixel
            // size times pixelWidth.
            var barSizeInUnit = new SizeLength()
            {
                Width = new Length(barSize.Width * pixelWidth, LinearUnit.Meters),
                Height = new Length(barSize.Height * pixelWidth, LinearUnit.Meters)
            };

            // calculate the size of the scale bar in a friendly number (i.e. 0.7nm instead of 0.678319468189164nm)
            var width = barSizeInUnit.Width.RawValue;
            // The width is multiplied by the factor from FactorTen, floored and divided back,
            // which drops the digits below that factor; flooring means the length never grows.
            var nFactorTen = UnitsOfLength.FactorTen(width);
            width = Math.Floor(nFactorTen * width) / nFactorTen;
            // The pixel width shrinks by the same ratio, so the drawn bar still matches the
            // rounded length; e.g. a length rounded from 0.678 to 0.6 cuts a 382-pixel bar to 338.
            barWidth = (int)(barWidth * width / barSizeInUnit.Width.RawValue);
            barSizeInUnit.Width.RawValue = width;

            // make sure the background is not too small
            var backDim = 2 * arrowHeight + barWidth;
            // The background spans the bar plus one arrowHeight on each side, with a minimum of 50
            // pixels.
            backDim = backDim < minImageWidth ? minImageWidth : backDim;

            if (textFont == null)
            {
                // The default font size is given in pixels and equals pointsPerModelPixel.
                textFont = new Font(new FontFamily("Times New Roman"), pointsPerModelPixel, FontStyle.Regular, GraphicsUnit.Pixel);
            }

            // calculate the size of the string with scale bar size
            var sbScaleSize = barSizeInUnit.Width.ToString("0.##") ?? "";
            var sbScaleHeight = (int)Math.Ceiling(pointsPerModelPixel);

            // calculate the bar line and the end of the arrows
            var backSize = new Size(backDim, 2 * margin + barHeight / 2 + 2 * shadowUpperLeftOffset + sbScaleHeight);
            // The bar is centred horizontally and sits margin plus half a bar height above the
            // bottom; the space above it holds the label.
            var upperCenter = new Point((backDim - barWidth) / 2, backSize.Height - margin - barHeight / 2);
            // The right end is pulled in by the stroke offset.
            var lowerCenter = new Point(upperCenter.X + barWidth - shadowUpperLeftOffset, upperCenter.Y);
            // The end ticks start margin above the bottom and rise barHeight − 1 pixels at both
            // ends of the bar.
            var leftEndTop = new Point(upperCenter.X, backSize.Height - margin);
            var leftEndBottom = new Point(upperCenter.X, leftEndTop.Y - barHeight + 1);
            var rightEndTop = new Point(lowerCenter.X, leftEndTop.Y);
            var rightEndBottom = new Point(lowerCenter.X, leftEndBottom.Y);

            return new ScalebarProperties
            {
                BackgroundSize = backSize,
                BarLine = (upperCenter, lowerCenter),
                LeftBarEnd = (leftEndTop, leftEndBottom),
                RightBarEnd = (rightEndTop, rightEndBottom),
                StrokeWidth = shadowUpperLeftOffset,
                ScaleText = sbScaleSize,
                Font = textFont
            };
        }

        /// <summary>
        /// Draws onto an image through a temporary Graphics that is disposed afterwards, with the
        /// default drawing tools.
        /// </summary>
        public static void DrawScalebar(
            System.Drawing.Image image,
            ScalebarProperties properties,
            Point topLeft)
        {
            using (var gfx = Graphics.FromImage(image))
            {
                DrawScalebar(gfx, properties, topLeft);
            }
        }

        public static void DrawScalebar(
            Graphics gfx,
            ScalebarProperties properties,
            Point topLeft,
            ScalebarDrawingTools drawingTools = null)
        {
            // Without tools, a new ScalebarDrawingTools supplies the default white-on-black pens
            // and brushes.
            if (drawingTools == null)
            {
                drawingTools = new ScalebarDrawingTools();
            }

            // The transform and rendering settings are saved so the finally block can restore them
            // even if drawing throws, leaving the caller's Graphics as it was.
            var savedMatrix = gfx.Transform;
            var savedInterpolationMode = gfx.InterpolationMode;
            var savedSmoothingMode = gfx.SmoothingMode;
            var savedTextRenderingHint = gfx.TextRenderingHint;
            var savedCompositingMode = gfx.CompositingMode;
            var savedCompositingQuality = gfx.CompositingQuality;

            try
            {
                // The translation lets DrawScalebarInternal use coordinates relative to the
                // background's top-left corner.
                gfx.TranslateTransform(topLeft.X, topLeft.Y);
                gfx.InterpolationMode = InterpolationMode.High;
                gfx.SmoothingMode = SmoothingMode.HighQuality;
                gfx.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                gfx.CompositingMode = CompositingMode.SourceOver;
                gfx.CompositingQuality = CompositingQuality.HighQuality;

                DrawScalebarInternal(gfx, properties, drawingTools);
            }
            finally
            {
                gfx.Transform = savedMatrix;
                gfx.InterpolationMode = savedInterpolationMode;
                gfx.SmoothingMode = savedSmoothingMode;
                gfx.TextRenderingHint = savedTextRenderingHint;
                gfx.CompositingMode = savedCompositingMode;
                gfx.CompositingQuality = savedCompositingQuality;
            }
        }

        /// <summary>
        /// Fills the background, then draws each line twice, first with the wide outline pen and
        /// then with the thin bar pen on top, which gives each line a dark edge. Both pens are
        /// copies with widths scaled by StrokeWidth; with the default tools and StrokeWidth 2 they
        /// are 6 and 2 pixels wide.
        /// </summary>
        private static void DrawScalebarInternal(Graphics gfx,
            ScalebarProperties properties,
            ScalebarDrawingTools drawingTools)
        {
            // draw the background border rectangle
            gfx.FillRectangle(drawingTools.ScaleBarBorderBrush,
                0, 0, properties.BackgroundSize.Width, properties.BackgroundSize.Height);

            var outlinePen = new Pen(drawingTools.ScaleBarOutlinePen.Color,
                properties.StrokeWidth * drawingTools.ScaleBarOutlinePen.Width);
            outlinePen.StartCap = drawingTools.ScaleBarOutlinePen.StartCap;
            outlinePen.EndCap = drawingTools.ScaleBarOutlinePen.EndCap;

            var scaleBarPen = new Pen(drawingTools.ScaleBarPen.Color,
                properties.StrokeWidth * drawingTools.ScaleBarPen.Width);
            scaleBarPen.StartCap = drawingTools.ScaleBarPen.StartCap;
            scaleBarPen.EndCap = drawingTools.ScaleBarPen.EndCap;

            // draw the bar line and ends
            gfx.DrawLine(outlinePen, properties.BarLine.upperCenter, properties.BarLine.lowerCenter);
            gfx.DrawLine(outlinePen, properties.LeftBarEnd.sEnd, properties.LeftBarEnd.eEnd);
            gfx.DrawLine(outlinePen, properties.RightBarEnd.eEnd, properties.RightBarEnd.sEnd);

            gfx.DrawLine(scaleBarPen, properties.BarLine.upperCenter, properties.BarLine.lowerCenter);
            gfx.DrawLine(scaleBarPen, properties.LeftBarEnd.sEnd, properties.LeftBarEnd.eEnd);
            gfx.DrawLine(scaleBarPen, properties.RightBarEnd.eEnd, properties.RightBarEnd.sEnd);

            var format = new StringFormat();
            format.Alignment = StringAlignment.Center;
            format.LineAlignment = StringAlignment.Far;

            // The label is centred on the background and, with LineAlignment Far, its bottom sits
            // two stroke widths above the bar line.
            var drawPoint = new PointF((float)(properties.BackgroundSize.Width / 2),
                (float)(properties.BarLine.upperCenter.Y - 2 * properties.StrokeWidth));

            // use a textPath since it is much smoother then a regular draw string
            var textPath = new GraphicsPath();
            // Turning the label into a path lets it be outlined and filled the same way as the
            // bar.
            textPath.AddString(properties.ScaleText, properties.Font.FontFamily, (int)properties.Font.Style, properties.Font.Size, drawPoint, format);
            gfx.DrawPath(outlinePen, textPath);
            gfx.FillPath(drawingTools.ScaleBarBrush, textPath);
        }
    }
     
    /// <summary>
    /// Creates each pen and brush on first use and keeps it for that instance: a white 1-pixel bar
    /// pen, a black 3-pixel round-capped outline pen, a white text fill and a half-transparent
    /// black background.
    /// </summary>
    public class ScalebarDrawingTools
    {
        Pen scaleBarPen;
        Pen scaleBarOutlinePen;
        Brush scaleBarBrush;
        Brush scaleBarBorderBrush;
        public Pen ScaleBarPen
        {
            get
            {
                if (scaleBarPen == null)
                {
                    scaleBarPen = new Pen(Color.White, 1);
                }
                return scaleBarPen;
            }
        }
        public Pen ScaleBarOutlinePen
        {
            get
            {
                if (scaleBarOutlinePen == null)
                {
                    scaleBarOutlinePen = new Pen(Color.Black, 3);
                    scaleBarOutlinePen.StartCap = LineCap.Round;
                    scaleBarOutlinePen.EndCap = LineCap.Round;
                }
                return scaleBarOutlinePen;
            }
        }
        public Brush ScaleBarBrush
        {
            get
            {
                if (scaleBarBrush == null)
                {
                    scaleBarBrush = new SolidBrush(Color.White);
                }
                return scaleBarBrush;
            }
        }
        public Brush ScaleBarBorderBrush
        {
            get
            {
                if (scaleBarBorderBrush == null)
                {
                    scaleBarBorderBrush = new SolidBrush(Color.FromArgb(128, Color.Black));
                }
                return scaleBarBorderBrush;
            }
        }
    }

    /// <summary>
    /// Output of CalculateScalebarProperties, in pixels relative to the background's top-left
    /// corner; StrokeWidth multiplies the pen widths when drawing.
    /// </summary>
    public struct ScalebarProperties
    {
        public Size BackgroundSize;

        public (Point upperCenter, Point lowerCenter) BarLine;
        public (Point sEnd, Point eEnd) LeftBarEnd;
        public (Point eEnd, Point sEnd) RightBarEnd;
        public int StrokeWidth;

        public string ScaleText;
        public Font Font;

        public Rectangle GetScalebarBRRectangleInImage(Size imageSize)
        {
            return GetScalebarBRRectangleInImage(new Rectangle(0, 0, imageSize.Width, imageSize.Height));
        }

        /// <summary>
        /// Moves the image's bottom-right corner back by the background size; e.g. an 800×600 image
        /// and a 200×40 background give a rectangle at (600, 560).
        /// </summary>
        public Rectangle GetScalebarBRRectangleInImage(Rectangle imageRect)
        {
            var outRectTopLeft = new Point(imageRect.Right, imageRect.Bottom);
            outRectTopLeft.Offset(-this.BackgroundSize.Width, -this.BackgroundSize.Height);
            return new Rectangle(outRectTopLeft, this.BackgroundSize);
        }
    }
}
