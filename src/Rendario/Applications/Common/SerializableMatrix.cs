/*
 * Wraps a WPF matrix for data contract serialization as six numbers in the order M11, M12, M21,
 * M22, OffsetX, OffsetY. Before writing, it fills both a double array and a float array from
 * MatrixD. After reading, it rebuilds MatrixD from the double array when present and otherwise
 * from the float array. Implicit conversions let it stand in for a WPF Matrix.
 */
using System;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;

namespace Rendario.Applications.Common
{
    [DataContract(IsReference = true)]
    public class SerializableMatrix
    {
        [Obsolete("kept around for compatibility. Superseded by MatrixValuesD")]
        [DataMember]
        private float[] MatrixValues;

        [DataMember]
        private double[] MatrixValuesD;

        /// <summary>
        /// Not a data member, so only the float-array fallback in OnDeserialized fills it.
        /// </summary>
        [Obsolete("kept around for compatibility. Superseded by MatrixD"),]
        public System.Drawing.Drawing2D.Matrix Matrix { get; set; }
        public System.Windows.Media.Matrix MatrixD { get; set; } //provides compatibility for System.Windows.Matrix objects

        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            if (MatrixD != null)
            {
                MatrixValuesD = new double[]
                {
                    (double)MatrixD.M11,
                    (double)MatrixD.M12,
                    (double)MatrixD.M21,
                    (double)MatrixD.M22,
                    (double)MatrixD.OffsetX,
                    (double)MatrixD.OffsetY
                };

                // Also writes the values at single precision under the older member name.
                MatrixValues = new float[]
                {
                    (float)MatrixD.M11,
                    (float)MatrixD.M12,
                    (float)MatrixD.M21,
                    (float)MatrixD.M22,
                    (float)MatrixD.OffsetX,
                    (float)MatrixD.OffsetY
                };
            }

        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Data holding only the float array is widened to double. When both arrays exist the
            // double array wins, and Matrix then stays unset.
            if(MatrixValuesD == null && MatrixValues != null)
            {
                MatrixD = new System.Windows.Media.Matrix((double)MatrixValues[0], (double)MatrixValues[1], (double)MatrixValues[2], (double)MatrixValues[3], (double)MatrixValues[4], (double)MatrixValues[5]);
                Matrix = new System.Drawing.Drawing2D.Matrix(MatrixValues[0], MatrixValues[1], MatrixValues[2], MatrixValues[3], MatrixValues[4], MatrixValues[5]);
            }
            else if(MatrixValuesD != null)
            {
                MatrixD = new System.Windows.Media.Matrix(MatrixValuesD[0], MatrixValuesD[1], MatrixValuesD[2], MatrixValuesD[3], MatrixValuesD[4], MatrixValuesD[5]);
            }
        }

        public static implicit operator System.Windows.Media.Matrix(SerializableMatrix matrix)
        {
            return matrix.MatrixD;
        }

        /// <summary>
        /// Each conversion allocates a new wrapper.
        /// </summary>
        public static implicit operator SerializableMatrix(System.Windows.Media.Matrix matrix)
        {
            return new SerializableMatrix() { MatrixD = matrix };
        }
    }
}
