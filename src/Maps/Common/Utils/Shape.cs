/*
 * Describes a positioned, rotated rectangle or ellipse through static factories. Each factory
 * fills all five properties, and their setters are private, so a Shape never changes after
 * creation. Points are zero-sized rectangles and circles are ellipses with equal sides, which lets
 * callers handle every kind through the same fields.
 */
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.Utils
{
    public class Shape
    {
        public static Shape FromPoint(Position position)
        {
            return new Shape
            {
                Position = position,
                Width = Length.FromMicrometers(0),
                Height = Length.FromMicrometers(0),
                IsEllipse = false,                
                Angle = Angle.FromDegrees(0),
            };
        }
        
        public static Shape FromRectangle(Position centre, Length width, Length height, Angle angle)
        {
            return new Shape
            {
                Position = centre,
                Width = width,
                Height = height,
                IsEllipse = false,                
                Angle = angle,
            };
        }

        /// <summary>
        /// The line becomes a rectangle centred on its midpoint, as long as the segment and as tall
        /// as thickness, rotated to the segment's direction. For left (0,0) and right (3,4) the
        /// centre is (1.5,2), Width is 5 and Angle is atan2(4,3), about 53.13 degrees.
        /// </summary>
        public static Shape FromLine(Position left, Position right, Length thickness)
        {
            // Other software uses angle rotation around the middle, so calculate
            // position of the center and create Shape that would replicate the line.
            Position position = new Position(
                (left.X + right.X) / 2,
                (left.Y + right.Y) / 2,
                (left.Z + right.Z) / 2,
                left.R, left.AT, left.BT);

            // These are signed deltas, so a right point to the left of or below left gives
            // negative values and an angle outside the first quadrant. The centre's R, AT and BT
            // components come from left alone.
            Length width = right.X.Value - left.X.Value;
            Length height = right.Y.Value - left.Y.Value;
            Angle angle = Angle.FromRadians(System.Math.Atan2(height.Meters, width.Meters));
            return new Shape
            {
                Position = position,
                Width = Length.FromMeters(System.Math.Sqrt((width.Meters * width.Meters) + (height.Meters * height.Meters))),
                Height = thickness,
                IsEllipse = false,
                Angle = angle,
            };
        }

        
        public static Shape FromCircle(Position centre, Length radius)
        {
            // Width and Height hold the diameter, so radius 5 gives a 10 by 10 ellipse.
            return new Shape
            {
                Position = centre,
                Width = 2 * radius,
                Height = 2 * radius,
                IsEllipse = true,
                Angle = Angle.FromDegrees(0),
            };
        }
        
        public static Shape FromEllipse(Position centre, Length width, Length height, Angle angle)
        {
            return new Shape
            {
                Position = centre,
                Width = width,
                Height = height,
                IsEllipse = true,
                Angle = angle,
            };
        }

        public Position Position { get; private set; }
        public Length Width { get; private set; }
        public Length Height { get; private set; }
        public bool IsEllipse { get; private set; }
        public Angle Angle { get; private set; }
    }
}
