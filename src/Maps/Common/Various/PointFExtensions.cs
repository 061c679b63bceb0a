/*
 * Converts single points between System.Drawing PointF (float) and WPF Point (double), and a WPF
 * Point array to a new PointF array of the same length. Converting double to float rounds to
 * single precision.
 */
using System;
using System.Drawing;
using Point = System.Windows.Point;

namespace Maps.Common.Various
{
    public static class PointFExtensions
    {
        public static Point ToWindowsPoint(this PointF me)
        {
            return new Point(me.X, me.Y);
        }
    }

    public static class WindowsPointExtensions
    {
        public static PointF ToPointF(this Point me)
        {
            return new PointF(Convert.ToSingle(me.X), Convert.ToSingle(me.Y));
        }
    }

    public static class SystemPointArrayExtensions
    {
        public static PointF[] ToPointFArray(this Point[] me)
        {
            PointF[] results = new PointF[me.Length];

            for (int i = 0; i < me.Length; i++)
            {
                results[i] = new PointF(Convert.ToSingle(me[i].X), Convert.ToSingle(me[i].Y));
            }

            return results;
        }
    }
}
