using Rendario.Types;
using System;
using System.Windows;
using System.Windows.Media;
using Maps.Common.Types;
using PointD = System.Windows.Point;

namespace Maps.Common.TilingMath
{
    /// <summary>
    /// Sets the stage position at the beginning of each tile and does the math to find it.
    /// </summary>
    public class StagePositioning
    {
        /// <summary>
        /// Top left position of the whole Navigate on Acquire region
        /// </summary>
        private readonly PointLength initialStagePosition;

        /// <summary>
        /// position of the region center. Needed if Scan Rotation is used.
        /// </summary>
        private readonly PointLength centerPosition;

        /// <summary>
        /// Horizontal field width of the tile
        /// </summary>
        private readonly Length horizontalFieldWidth;

        /// <summary>
        /// Vertical field width of the tile
        /// </summary>
        private readonly Length verticalFieldWidth;

        /// <summary>
        /// Percentage overlap in X direction
        /// </summary>
        private readonly Percentage overlapX;

        /// <summary>
        /// Percentage overlap in Y direction
        /// </summary>
        private readonly Percentage overlapY;

        /// <summary>
        /// Checking to do deformation correction
        /// </summary>
        private readonly bool correctionEnabled;

        /// <summary>
        /// Horizontal scale ratio of stageCorrection Vector
        /// </summary>
        private PointD stageCorrectionX;

        /// <summary>
        /// Vertical scale ratio of stageCorrection Vector
        /// </summary>
        private PointD stageCorrectionY;

        /// <summary>
        /// Scan Rotation angle. The math will rotate the calculated values acordingly, but the returned values are the same way as without this method.
        /// </summary>
        private readonly Angle scanRotationAngle;

        /// <summary>
        /// Constructor defining our tilingValues
        /// </summary>
        /// <param name="centerPosition">Central Stage Position of the region before any scan rotation</param>
        /// <param name="columns">Number of Columns. Defines our tiling  with the window size.</param>
        /// <param name="rows">Number of Rows. Defines our tiling  with the window size.</param>
        /// <param name="horizontalFieldWidth">Specified field width</param>
        /// <param name="verticalFieldWidth">Specified field width</param>
        /// <param name="overlapX">horizontal Percentage overlap</param>
        /// <param name="overlapY">vertical Percentage overlap</param>
        /// <param name="correctionEnabled">Whether the stage correction is applied</param>
        /// <param name="stageCorrectionX">Horizontal stage correction vector</param>
        /// <param name="stageCorrectionY">Vertical stage correction vector</param>
        /// <param name="scanRot">ScanRotation</param>
        public StagePositioning(PointLength centerPosition, uint columns, uint rows, Length horizontalFieldWidth, Length verticalFieldWidth, Percentage overlapX, Percentage overlapY,
                                bool correctionEnabled, PointD stageCorrectionX, PointD stageCorrectionY, Angle scanRot = null)
        {
            // The top-left corner is computed before the field widths are validated, so a null
            // width fails there instead of at the checks below.
            this.centerPosition = centerPosition ?? throw new ArgumentNullException("centerPosition cannot be null");
            this.initialStagePosition = CenterToTopLeft(centerPosition, columns, horizontalFieldWidth, overlapX, rows, verticalFieldWidth, overlapY);
            if (horizontalFieldWidth == null)
            {
                throw new ArgumentNullException("horizontalFieldWidth cannot be null");
            }

            if (horizontalFieldWidth.RawValue <= 0)
            {
                throw new ArgumentException("horizontalFieldWidth must be greater zero");
            }

            this.horizontalFieldWidth = horizontalFieldWidth;

            if (verticalFieldWidth == null)
            {
                throw new ArgumentNullException("verticalFieldWidth cannot be null");
            }

            if (verticalFieldWidth.RawValue <= 0)
            {
                throw new ArgumentException("verticalFieldWidth must be greater zero");
            }

            this.verticalFieldWidth = verticalFieldWidth;
            this.overlapX = overlapX;
            this.overlapY = overlapY;

            this.correctionEnabled = correctionEnabled;
            this.stageCorrectionX = stageCorrectionX;
            this.stageCorrectionY = stageCorrectionY;

            this.scanRotationAngle = scanRot;
        }

        /// <summary>
        /// Calculates the position of the top left corner of the given tile in regards to the initial stage position.
        /// </summary>
        /// <returns>respective Position pointlength.</returns>
        public PointLength GetTopLeftPositionOfTile(uint row, uint column)
        {
            var pos = this.GetTopLeftPositionOfTile_IgnoreScanRotation(row, column);
            if (this.scanRotationAngle != null)
            {
                pos = this.RotateForScanRotation(pos);
            }

            return pos;
        }

        /// <summary>
        /// Calculates the position of the top left corner of the given tile in regards to the initial stage position disregarding any rotation (for analysis windows).
        /// </summary>
        /// <returns>respective Position pointlength.</returns>
        public PointLength GetTopLeftPositionOfTile_IgnoreScanRotation(uint row, uint column)
        {
            // The step between neighbouring tiles is the field width minus the overlap, e.g. a
            // width of 100 with 10% overlap gives a step of 90.
            double horizontalMovement = horizontalFieldWidth.RawValue * (1.0 - ((overlapX?.RawValue ?? 0) / 100.0));
            double verticalMovement = verticalFieldWidth.RawValue * (1.0 - ((overlapY?.RawValue ?? 0) / 100.0));

            var xPosition = this.initialStagePosition.X.RawValue + (column * horizontalMovement);
            // Rows advance in negative Y, so Y decreases downward from the top-left origin.
            var yPosition = this.initialStagePosition.Y.RawValue - (row * verticalMovement);

            // The correction vectors add cross-coupled offsets proportional to the distance
            // travelled along each axis.
            if (this.correctionEnabled)
            {
                // xPos
                xPosition += ((horizontalMovement * column) * this.stageCorrectionX.X) + ((verticalMovement * row) * this.stageCorrectionY.X);

                // yPos
                yPosition += ((verticalMovement * row) * this.stageCorrectionY.Y) + ((horizontalMovement * column) * this.stageCorrectionX.Y);
            }

            // Built in the default linear unit of PointLength while the rotation helpers return
            // meters, so RawValue is assumed to be in meters throughout.
            return new PointLength(xPosition, yPosition, Rendario.Types.PointLength.Empty.X.DefaultUnit);
        }

        /// <summary>
        /// Where the center of the given tile is (considering all scan rotation stuff and corners)
        /// </summary>
        public PointLength GetCenterPositionOfTile(uint row, uint column)
        {
            var topLeft = GetTopLeftPositionOfTile_IgnoreScanRotation(row, column);

            // Offsetting by half a tile before rotating makes the rotation act on the actual tile
            // centre.
            topLeft.X += (horizontalFieldWidth) / 2.0;
            topLeft.Y -= (verticalFieldWidth) / 2.0;

            if (this.scanRotationAngle != null)
            {
                return this.RotateForScanRotation(topLeft);
            }

            return topLeft;
        }

        /// <summary>
        /// Calculates the tile area (position of the top left corner of the given tile in regards to the initial stage position and its width/height) disregarding any rotation (for analysis windows).
        /// </summary>
        /// <returns>The unrotated tile area.</returns>
        public RectangleLength GetTileArea_IgnoreScanRotation(uint row, uint column)
        {
            var topLeftPoint = GetTopLeftPositionOfTile_IgnoreScanRotation(row, column);
            return new RectangleLength(topLeftPoint, new SizeLength(horizontalFieldWidth, verticalFieldWidth));
        }

        /// <summary>
        /// Calculates the tile area (position of the top left corner of the given tile in regards to the initial stage position and its width/height).
        /// Only if Scan Rotation exists.
        /// </summary>
        /// <returns>if(this.scanRotationAngle == null), throws ArgumentNullException</returns>
        public RectangleLength GetTileArea(uint row, uint column)
        {
            // Deliberately fails without a rotation angle and points callers to
            // GetTileArea_IgnoreScanRotation.
            if (this.scanRotationAngle == null)
            {
                throw new ArgumentNullException("ScanRotation hasn't been set. This method will not behave as expected. Provide a ScanRotation during the construction or call GetTileArea_IgnoreScanRotation");
            }

            var topLeftPoint = GetTopLeftPositionOfTile(row, column);
            // Only the top-left corner is rotated; the size stays the unrotated field width and
            // height.
            return new RectangleLength(topLeftPoint, new SizeLength(horizontalFieldWidth, verticalFieldWidth));
        }

        /// <summary>
        /// Returns the overall size for N tiles with a given overlap.
        /// </summary>
        /// <param name="tiles">Stands for rows or columns.</param>
        /// <param name="fieldWidth">Width of a Single Image.</param>
        /// <param name="overlap">Percentage overlap.</param>
        /// <returns>Whole structure overall width.</returns>
        public static Length GetTotalSize(uint tiles, Length fieldWidth, Percentage overlap)
        {
            // For example 3 tiles of 100 with 10% overlap: 300 - 10*2 = 280.
            double result = fieldWidth.RawValue * tiles;

            if (tiles > 1 && overlap != null)
            {
                if (overlap.RawValue.DoubleEqualsWithDelta(0.0) == false)
                {
                    result -= (fieldWidth.RawValue * (overlap.RawValue / 100.0)) * (tiles - 1);
                }
            }

            return new Length(result, Length.Zero.DefaultUnit);
        }

        /// <summary>
        /// Calculates the width of a single image required for totalWidth containing tiles number of images with a given overlap
        /// </summary>
        /// <param name="tiles">number of columns, rows</param>
        /// <param name="totalWidth">Total width or height threshold of all tiles as a single image</param>
        /// <param name="overlap">Given overlap</param>
        /// <returns>Required width or height for a single tile</returns>
        public static Length GetTileSize(uint tiles, Length totalWidth, Percentage overlap)
        {
            // Inverse of GetTotalSize: 280 / (3 - 0.1*2) = 100. With zero tiles this divides by
            // zero.
            double result = totalWidth.RawValue / tiles;

            if (tiles > 1 && overlap != null)
            {
                if (overlap.RawValue.DoubleEqualsWithDelta(0.0) == false)
                {
                    result = totalWidth.RawValue / (tiles - ((overlap.RawValue / 100d) * (tiles - 1)));
                }
            }

            return new Length(result, Length.Zero.DefaultUnit);
        }

        /// <summary>
        /// Calculates the number of required tiles for the given tile width and total width with a given overlap
        /// </summary>
        public static uint GetTileCount(Length tileWidth, Length totalWidth, Percentage overlap)
        {
            // Decimal arithmetic avoids binary rounding making an exact fit look slightly larger
            // than it is.
            decimal overlapSize = overlap == null ? 0 : (decimal)tileWidth.RawValue * (decimal)overlap.RawValue / 100;
            // Truncating to two decimals before the ceiling ignores tiny excess, e.g. a ratio of
            // 3.004 gives 3 while 3.01 gives 4. Total 280, tile 100, overlap 10%:
            // (280-10)/(100-10)=3.
            int result = (int)Math.Ceiling(Math.Truncate(((decimal)totalWidth.RawValue - overlapSize) / ((decimal)tileWidth.RawValue - overlapSize) * 10 * 10) / 100);
            // At least one tile is always returned, even when the total is zero or smaller than
            // the overlap.
            if (result <= 0)
            {
                result = 1;
            }

            return (uint)result;
        }

        /// <summary>
        /// Central Position to Top Left Corner Position (StageCorrectionTransform before this conversion)
        /// </summary>
        public static PointLength CenterToTopLeft(PointLength center, uint columns, Length horizontalFieldWidth, Percentage overlapX, uint rows, Length verticalFieldWidth, Percentage overlapY, Angle scanRot = null)
        {
            Length totalLengthX = GetTotalSize(columns, horizontalFieldWidth, overlapX);
            Length totalLengthY = GetTotalSize(rows, verticalFieldWidth, overlapY);

            // The size is subtracted with a negative height because Y grows upward: X moves left
            // by half the total and Y moves up by half.
            PointLength result = center - new SizeLength(totalLengthX / 2.0, -totalLengthY / 2.0);

            if (scanRot != null)
            {
                result = RotateForScanRotation(center, scanRot, result);
            }

            return result;
        }

        /// <summary>
        /// Returns the rotated point of the rotation therfore uses the center of this object.
        /// </summary>
        public PointLength RotateForScanRotation(PointLength point)
        {
            Matrix m = Matrix.Identity;
            // Rotation is about the region centre, so the centre itself stays fixed. Throws if no
            // angle was given.
            m.RotateAt((this.scanRotationAngle).GetValue(AngleUnit.Degrees), centerPosition.X.RawValue, centerPosition.Y.RawValue);
            Point fp = new Point(point.X.RawValue, point.Y.RawValue);
            fp = m.Transform(fp);
            return new PointLength(fp.X, fp.Y, LinearUnit.Meters);
        }

        /// <summary>
        /// Returns the rotated point of the rotation therefore uses the center of this object.
        /// </summary>
        public PointLength RotateAgainstScanRotation(PointLength point)
        {
            Matrix m = Matrix.Identity;
            // Negating the angle undoes RotateForScanRotation about the same centre.
            m.RotateAt(-this.scanRotationAngle.GetValue(AngleUnit.Degrees), centerPosition.X.RawValue, centerPosition.Y.RawValue);
            Point fp = new Point(point.X.RawValue, point.Y.RawValue);
            fp = m.Transform(fp);
            return new PointLength(fp.X, fp.Y, LinearUnit.Meters);
        }

        /// <summary>
        /// Rotates a point by the center by the given scanRot angle
        /// </summary>
        public static PointLength RotateForScanRotation(PointLength center, Angle scanRot, PointLength point)
        {
            Matrix m = Matrix.Identity;
            m.RotateAt(scanRot.GetValue(AngleUnit.Degrees), center.X.RawValue, center.Y.RawValue);
            Point fp = new Point(point.X.RawValue, point.Y.RawValue);
            fp = m.Transform(fp);
            return new PointLength(fp.X, fp.Y, LinearUnit.Meters);
        }

        /// <summary>
        /// Rotates a point by the center by the inverted given scanRot angle
        /// </summary>
        public static PointLength RotateAgainstScanRotation(PointLength center, Angle scanRot, PointLength point)
        {
            Matrix m = Matrix.Identity;
            m.RotateAt(-scanRot.GetValue(AngleUnit.Degrees), center.X.RawValue, center.Y.RawValue);
            Point fp = new Point(point.X.RawValue, point.Y.RawValue);
            fp = m.Transform(fp);
            return new PointLength(fp.X, fp.Y, LinearUnit.Meters);
        }
    }
}
