// Stand-in for the maker's Rendario.Types assembly: points, sizes, rectangles and percentages
// measured in lengths.
namespace Rendario.Types
{
    public class PointLength
    {
        public PointLength(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public PointLength(double x, double y, LinearUnit unit)
            : this(new Length(x, unit), new Length(y, unit))
        {
        }

        public static PointLength Empty => new PointLength(Length.Empty, Length.Empty);

        public Length X { get; set; }

        public Length Y { get; set; }

        public static PointLength operator -(PointLength point, SizeLength size) => new PointLength(point.X - size.Width, point.Y - size.Height);
    }

    public class SizeLength
    {
        public SizeLength()
        {
        }

        public SizeLength(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        public Length Width { get; set; }

        public Length Height { get; set; }
    }

    public class RectangleLength
    {
        public RectangleLength(PointLength location, SizeLength size)
        {
        }
    }

    /// <summary>RawValue is in percent: 50 is a half.</summary>
    public class Percentage
    {
        public double RawValue { get; set; }
    }
}
