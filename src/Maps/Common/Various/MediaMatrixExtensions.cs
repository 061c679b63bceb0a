/*
 * Extension methods on the WPF Matrix: conversion to a System.Drawing matrix, copying, inversion
 * that still works when WPF's own HasInverse rejects a matrix, and the scale lengths of its two
 * rows.
 */
using System;
using System.Windows.Media;

namespace Maps.Common.Various
{
    public static class MediaMatrixExtensions
    {
        internal const double DBL_EPSILON_INVERSE = 1e16;
        internal const double DBL_EPSILON_64 = 1.79769313486232e-308;

        public static System.Drawing.Drawing2D.Matrix ToDrawing2dMatrix(this Matrix me)
        {
            return new System.Drawing.Drawing2D.Matrix((float)me.M11, (float)me.M12, (float)me.M21, (float)me.M22, (float)me.OffsetX, (float)me.OffsetY);
        }

        public static Matrix Clone(this Matrix me)
        {
            return new Matrix(me.M11, me.M12, me.M21, me.M22, me.OffsetX, me.OffsetY);
        }

        public static bool HasInverse64(this Matrix me)
        {
            // For determinants between this bound and WPF's own threshold, Invert64 takes the
            // scaling path instead of throwing.
            return !(Math.Abs(me.Determinant) < 1.79769313486232e-307);
        }

        /// <summary>
        /// Matrix is a struct, so the caller's matrix is left unchanged and the inverse is
        /// returned.
        /// </summary>
        public static Matrix Invert64(this Matrix matrix)
        {
            if (!matrix.HasInverse64())
                throw new InvalidOperationException("Transform/Invalid matrix parameters");

            if (matrix.HasInverse)
            {
                matrix.Invert();
            }
            else
            {
                double power = 0;
                Matrix multiplier = new Matrix(DBL_EPSILON_INVERSE, 0, 0, DBL_EPSILON_INVERSE, 0, 0);

                // Each pass scales both axes by 1e16, multiplying the determinant by 1e32, until
                // WPF accepts it. For example, a determinant of 1e-20 needs one pass to reach
                // 1e12.
                while (!matrix.HasInverse)
                {
                    power++;
                    matrix *= multiplier;
                }

                // Inverting M times S^n gives S^-n times the inverse of M, so multiplying by S^n
                // on the left recovers the inverse of the original matrix.
                Matrix power2 = new Matrix(Math.Pow(DBL_EPSILON_INVERSE, power), 0, 0, Math.Pow(DBL_EPSILON_INVERSE, power), 0, 0);
                matrix.Invert();
                matrix = power2 * matrix;
            }

            return matrix;
        }

        public static double GetXScaleComponent(this Matrix matrix)
        {
            // This is the length of the first row vector (M11, M12): 3 and 4 give 5, and a pure
            // rotation gives 1.
            return Math.Sqrt(Math.Pow(matrix.M11, 2) + Math.Pow(matrix.M12, 2));
        }

        public static double GetYScaleComponent(this Matrix matrix)
        {
            return Math.Sqrt(Math.Pow(matrix.M21, 2) + Math.Pow(matrix.M22, 2));
        }
    }
}
