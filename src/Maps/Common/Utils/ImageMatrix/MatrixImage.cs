using Rendario.Applications.Perseus.Base.Types;
using System.Windows.Media;

namespace Maps.Common.Utils.ImageMatrix
{
    /// <summary>
    /// One image file together with its position in the X, Y, Z, C, T grid and its size details.
    /// Indexes default to 0.
    /// </summary>
    public class MatrixImage
    {
        public MatrixImage(string imageFile)
        {
            ImageFile = imageFile;
        }

        /// <summary>
        /// Relative path to the image file.
        /// </summary>
        public string ImageFile { get; }

        /// <summary>
        /// X index value.
        /// </summary>
        public int XIndex { get; set; }

        /// <summary>
        /// Y index value.
        /// </summary>
        public int YIndex { get; set; }

        /// <summary>
        /// Z index value.
        /// </summary>
        public int ZIndex { get; set; }

        /// <summary>
        /// Color channel index value.
        /// </summary>
        public int CIndex { get; set; }

        /// <summary>
        /// Time index value.
        /// </summary>
        public int TIndex { get; set; }

        /// <summary>
        /// Image's physical width.
        /// </summary>
        public Length Width { get; set; }

        /// <summary>
        /// Image's physical height.
        /// </summary>
        public Length Height { get; set; }

        /// <summary>
        /// Image's pixel width.
        /// </summary>
        public int PixelWidth { get; set; }

        /// <summary>
        /// Image's pixel height.
        /// </summary>
        public int PixelHeight { get; set; }

        /// <summary>
        /// Image's PixelFormat.
        /// </summary>
        public PixelFormat PixelFormat { get; set; }

        /// <summary>
        /// Image's transformation matrix, identity by default.
        /// </summary>
        public Matrix ImageTransform { get; set; } = Matrix.Identity;

        /// <summary>
        /// Stage position of the image's insertion point (typically upper left) by default.  
        /// </summary>
        public Position StagePosition { get; set; }
    }
}
