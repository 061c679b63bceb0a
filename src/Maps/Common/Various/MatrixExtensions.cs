/*
 * Converts a System.Drawing affine matrix to a WPF Matrix by copying its six Elements in the same
 * order.
 */
using System.Windows.Media;

namespace Maps.Common.Various
{
    public static class MatrixExtensions
    {
        public static Matrix ToMediaMatrix(this System.Drawing.Drawing2D.Matrix me)
        {
            return new Matrix(me.Elements[0], me.Elements[1], me.Elements[2], me.Elements[3], me.Elements[4], me.Elements[5]);
        }
    }
}
