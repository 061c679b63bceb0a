/*
 * Stateless helpers that read the scale and rotation angle out of an affine Matrix, mirror a
 * matrix across the x axis, and transform point arrays in place.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Rendario.Types;

namespace Rendario.Applications.Common
{
    public static class MatrixUtilities
    {
        public static double GetScale(Matrix matrix)
        {
            // This is the length of the transformed x unit vector; for a 30° rotation scaled by 2,
            // M11≈1.732 and M12=1, giving 2.
            return Math.Sqrt(matrix.M11*matrix.M11 + matrix.M12*matrix.M12);
        }

        public static Angle GetAngle(Matrix matrix)
        {
            Point[] points = new[] { new Point(-100, 0), new Point(+100, 0) };
            matrix.Transform(points);
            double x1 = points[0].X;
            double y1 = points[0].Y;
            double x2 = points[1].X;
            double y2 = points[1].Y;
            double dx = x2 - x1;
            double dy = y2 - y1;

            // The two points start 200 apart and the offsets cancel in dx and dy, so a near-zero
            // length means the matrix collapses the x axis.
            if (Math.Sqrt(Math.Pow(dx, 2) + Math.Pow(dy, 2)) < 0.000000001)
                throw new ArgumentException("Points are too close to be of value");
            double angle = Math.Atan2(dy, dx);

            return new Angle(180 * angle / Math.PI, AngleUnit.Degrees);
        }

        public static Matrix FlipMatrix(Matrix matrix)
        {
            // This equals mirroring y both before and after the matrix, so a rotation by θ becomes
            // one by −θ.
            return new Matrix(matrix.M11, -matrix.M12, -matrix.M21, matrix.M22, matrix.OffsetX, -matrix.OffsetY);
        }

        /// <summary>
        /// Transforms the given points in place by the matrix built from the given components.
        /// </summary>
        public static void FastTransform(double m11, double m12, double m21, double m22, double offsetX, double offsetY, Point[] pts)
        {
            Matrix matrix = new Matrix(m11, m12, m21, m22, offsetX, offsetY);
            matrix.Transform(pts);
        }
    }
}
