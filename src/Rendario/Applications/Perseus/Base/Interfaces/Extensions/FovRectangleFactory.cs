/*
 * Builds FovRectangle values from Length-based points, sizes and angles by converting each with
 * ToBaseType. The position can be given directly, given as the top-left corner, or taken as the
 * axis-aligned bounding box of a set of points. Missing angles become the base type's empty angle.
 */
using System.Windows;

using Rendario.Types;
using Maps.Common.Extensions;
using FovRectangle = Rendario.Applications.Perseus.Base.Types.FovRectangle;
using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;

namespace Rendario.Applications.Perseus.Base.Interfaces.Extensions
{
    public static class FovRectangleFactory
    {
        public static FovRectangle Create(PointLength location, SizeLength size)
        {
            return Create(location, size, Angle.Empty);
        }

        public static FovRectangle Create(PointLength location, SizeLength size, Angle angle, Angle rotation = null)
        {
            var px = location.X.ToBaseType();
            var py = location.Y.ToBaseType();
            var w = size.Width.ToBaseType();
            var h = size.Height.ToBaseType();
            var a = angle.ToBaseType();
            // A null rotation becomes BaseAngle.Empty rather than being converted.
            var r = rotation != null ? rotation.ToBaseType() : BaseAngle.Empty;
            return new FovRectangle(px, py, w, h, a, r);
        }

        public static FovRectangle Create(Length x, Length y, Length width, Length height, Angle angle, Angle rotation = null)
        {
            var px = x.ToBaseType();
            var py = y.ToBaseType();
            var w = width.ToBaseType();
            var h = height.ToBaseType();
            var a = angle.ToBaseType();
            var r = rotation != null ? rotation.ToBaseType() : BaseAngle.Empty;
            return new FovRectangle(px, py, w, h, a, r);
        }

        /// <summary>
        /// Y grows upward here: top is the largest Y and bottom the smallest. Example: points (0,0)
        /// and (4,2) give width 4, height 2 and center (2,1). An empty array throws on points[0],
        /// and a single point gives a zero-size rectangle at that point.
        /// </summary>
        public static FovRectangle Create(PointLength[] points)
        {
            Length left = points[0].X;
            Length right = points[0].X;
            Length top = points[0].Y;
            Length bottom = points[0].Y;
            foreach (var p in points)
            {
                if (p.X < left) left = p.X;
                if (p.X > right) right = p.X;
                if (p.Y < bottom) bottom = p.Y;
                if (p.Y > top) top = p.Y;
            }
            var width = right.ToBaseType() - left.ToBaseType();
            var height = top.ToBaseType() - bottom.ToBaseType();
            var cx = left.ToBaseType() + width/2;
            var cy = bottom.ToBaseType() + height/2;
            var angle = BaseAngle.Empty;
            return new FovRectangle(cx, cy, width, height, angle, angle);
        }

        public static FovRectangle FromTopLeft(PointLength topLeft, SizeLength size)
        {
            var px = topLeft.X.ToBaseType();
            var py = topLeft.Y.ToBaseType();
            var w = size.Width.ToBaseType();
            var h = size.Height.ToBaseType();
            // The center lies half the width to the right of the corner and half the height below
            // it, so (10,20) with size 4 by 6 gives (12,17).
            return new FovRectangle(px + w / 2, py - h / 2, w, h);
        }
    }
}
