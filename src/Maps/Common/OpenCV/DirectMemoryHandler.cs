/*
 * Reads and writes single Mat elements through a raw pointer, widening every read to double and
 * narrowing every write from it. GetFloat and GetInt cast the result of GetDouble, and SetFloat
 * and SetInt pass through SetDouble. Those two locate the element with Address and pick the
 * pointer type from the depth bits of the type argument. Each call takes the data pointer, width
 * and Mat from the caller and keeps no state.
 */
using System;
using OpenCvSharp;

namespace Maps.Common.OpenCV
{
    /// <summary>
    /// Reads and writes one element of a Mat's memory, converting from and to the element type
    /// that the Mat type names. Elements lie row after row, width to a row.
    /// </summary>
    static unsafe class DirectMemoryHandler
    {
        private static byte* Address(byte* data, int width, int row, int col, Mat mat)
        {
            // Elements are ElemSize bytes apiece with no row padding; for width 10, row 2, column
            // 3 and 4-byte elements the offset is (2 * 10 + 3) * 4 = 92 bytes. The long cast keeps
            // row * width from overflowing int.
            return data + ((long)row * width + col) * mat.ElemSize();
        }

        public static double GetDouble(byte* data, int type, int width, int row, int col, Mat mat)
        {
            byte* p = Address(data, width, row, col, mat);
            // The low three bits of an OpenCV type hold its depth, so the channel count does not
            // change which case is chosen; any other depth throws NotSupportedException.
            switch (type & 7)
            {
                case MatType.CV_8U: return *p;
                case MatType.CV_8S: return *(sbyte*)p;
                case MatType.CV_16U: return *(ushort*)p;
                case MatType.CV_16S: return *(short*)p;
                case MatType.CV_32S: return *(int*)p;
                case MatType.CV_32F: return *(float*)p;
                case MatType.CV_64F: return *(double*)p;
                default: throw new NotSupportedException("Unsupported Mat type " + type);
            }
        }

        public static float GetFloat(byte* data, int type, int width, int row, int col, Mat mat)
        {
            return (float)GetDouble(data, type, width, row, col, mat);
        }

        public static int GetInt(byte* data, int type, int width, int row, int col, Mat mat)
        {
            // The cast truncates toward zero, so a stored 2.7f comes back as 2.
            return (int)GetDouble(data, type, width, row, col, mat);
        }

        public static void SetFloat(byte* data, int type, int width, int row, int col, float value, Mat mat)
        {
            SetDouble(data, type, width, row, col, value, mat);
        }

        public static void SetInt(byte* data, int type, int width, int row, int col, int value, Mat mat)
        {
            SetDouble(data, type, width, row, col, value, mat);
        }

        private static void SetDouble(byte* data, int type, int width, int row, int col, double value, Mat mat)
        {
            byte* p = Address(data, width, row, col, mat);
            switch (type & 7)
            {
                case MatType.CV_8U: *p = (byte)value; break;
                case MatType.CV_8S: *(sbyte*)p = (sbyte)value; break;
                case MatType.CV_16U: *(ushort*)p = (ushort)value; break;
                case MatType.CV_16S: *(short*)p = (short)value; break;
                case MatType.CV_32S: *(int*)p = (int)value; break;
                case MatType.CV_32F: *(float*)p = (float)value; break;
                case MatType.CV_64F: *(double*)p = value; break;
                default: throw new NotSupportedException("Unsupported Mat type " + type);
            }
        }
    }
}
