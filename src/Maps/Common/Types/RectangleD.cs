/*
 * A mutable value-type rectangle given by its origin and size. Left and Top return X and Y, while
 * Right and Bottom are derived: X = 2 with Width = 3 gives Right = 5.
 */
namespace Maps.Common.Types;

public struct RectangleD
{
    /// <summary>
    /// A default struct, so every coordinate and size is zero.
    /// </summary>
    public static readonly RectangleD Empty = new RectangleD();

    public double X
    {
        get;
        set;
    }

    public double Y
    {
        get;
        set;
    }

    public double Width
    {
        get;
        set;
    }

    public double Height
    {
        get;
        set;
    }

    public double Left
    {
        get => X;
    }

    public double Top
    {
        get => Y;
    }

    public double Right
    {
        get => this.X + this.Width;
    }

    public double Bottom
    {
        get => this.Y + this.Height;
    }

    public RectangleD(double x, double y, double width, double height)
    {
        this.X = x;
        this.Y = y;
        this.Width = width;
        this.Height = height;
    }
}
