using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Types;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Maps.Common.Utils.AlrinorImageMatrix
{
    /// <summary>
    /// Represents an image matrix coming from a LAS-X DataStorage.
    /// </summary>
    public class AlrinorImageMatrix
    {
        /// <summary>
        /// Gets the channel names of the image matrix.
        /// </summary>
        /// <value>The channel names of the image matrix.</value>
        public List<string> ChannelNames { get; } = new List<string>();

        /// <summary>
        /// Gets the channel colors  of the image matrix.
        /// </summary>
        /// <value>The channel colors of the image matrix.</value>
        public List<Color> ChannelColors { get; } = new List<Color>();

        /// <summary>
        /// Gets or sets the stage position  of the image matrix.
        /// </summary>
        /// <value>The stage position of the image matrix.</value>
        public Position StagePosition { get; set; }


        /// <summary>
        /// Gets the images of the matrix.
        /// </summary>
        /// <value>The images of the matrix.</value>
        public List<AlrinorMatrixImage> Images { get; } = new List<AlrinorMatrixImage>();

        /// <summary>
        /// Gets the indexed images of the matrix. These are in order of appearance in the DataStorage.
        /// </summary>
        /// <value>The indexed images of the matrix.</value>
        public List<AlrinorMatrixImage> IndexedImages { get; } = new List<AlrinorMatrixImage>();

        /// <summary>
        /// Gets the max z level for a given matrix index.
        /// </summary>
        /// <param name="xIndex">The x index.</param>
        /// <param name="yIndex">The y index.</param>
        /// <param name="cIndex">The c index.</param>
        /// <param name="tIndex">The t index.</param>
        /// <returns>The max z level.</returns>
        public int GetMaxZ(int xIndex, int yIndex, int cIndex, int tIndex)
        {
            // Counts distinct z indexes at one x, y, c, t cell, so the result is a count, not the
            // largest index.
            List<AlrinorMatrixImage> reducedMatrix = Images.FindAll(image => image.XIndex == xIndex && image.YIndex == yIndex && image.CIndex == cIndex && image.TIndex == tIndex);
            List<int> zStacks = new List<int>();
            foreach (AlrinorMatrixImage image in reducedMatrix)
            {
                if (!zStacks.Contains(image.ZIndex))
                    zStacks.Add(image.ZIndex);
            }
            return zStacks.Count;
        }

        /// <summary>
        /// Gets the max x level for the matrix.
        /// </summary>
        /// <returns>The max x level.</returns>
        public int GetMaxX()
        {
            // Returns the largest x index itself, not a count, and 0 when there are no images.
            int maxXValue = 0;
            foreach (AlrinorMatrixImage image in Images)
            {
                if (image.XIndex > maxXValue)
                    maxXValue = image.XIndex;
            }
            return maxXValue;
        }

        /// <summary>
        /// Gets the max y level for the matrix.
        /// </summary>
        /// <returns>The max y level.</returns>
        public int GetMaxY()
        {
            int maxYValue = 0;
            foreach (AlrinorMatrixImage image in Images)
            {
                if (image.YIndex > maxYValue)
                    maxYValue = image.YIndex;
            }
            return maxYValue;
        }

        /// <summary>
        /// Gets the max t level for a given matrix index.
        /// </summary>
        /// <param name="xIndex">The x index.</param>
        /// <param name="yIndex">The y index.</param>
        /// <param name="cIndex">The c index.</param>
        /// <returns>The max t level.</returns>
        public int GetMaxT(int xIndex, int yIndex, int cIndex)
        {
            // Counts distinct time indexes across every z at that x, y and c.
            List<AlrinorMatrixImage> reducedMatrix = Images.FindAll(image => image.XIndex == xIndex && image.YIndex == yIndex && image.CIndex == cIndex);
            List<int> tStacks = new List<int>();
            foreach (AlrinorMatrixImage image in reducedMatrix)
            {
                if (!tStacks.Contains(image.TIndex))
                    tStacks.Add(image.TIndex);
            }
            return tStacks.Count;
        }

        /// <summary>
        /// Gets the max c level for a given matrix index.
        /// </summary>
        /// <param name="xIndex">The x index.</param>
        /// <param name="yIndex">The y index.</param>
        /// <returns>The max c level.</returns>
        public int GetMaxC(int xIndex, int yIndex)
        {
            // Counts distinct channel indexes at one x and y cell, across all z and t.
            List<AlrinorMatrixImage> reducedMatrix = Images.FindAll(image => image.XIndex == xIndex && image.YIndex == yIndex);
            List<int> cStacks = new List<int>();
            foreach (AlrinorMatrixImage image in reducedMatrix)
            {
                if (!cStacks.Contains(image.CIndex))
                    cStacks.Add(image.CIndex);
            }
            return cStacks.Count;
        }
    }

    /// <summary>
    /// Represents an image in an image matrix coming from a LAS-X DataStorage.
    /// </summary>
    public class AlrinorMatrixImage
    {
        /// <summary>
        /// Gets the path to that image.
        /// </summary>
        /// <value>The path of the image.</value>
        public string ImageFile { get; }

        /// <summary>
        /// Gets or sets the X index in the matrix.
        /// </summary>
        /// <value>The X index.</value>
        public int XIndex { get; set; }

        /// <summary>
        /// Gets or sets the Y index in the matrix.
        /// </summary>
        /// <value>The Y index.</value>
        public int YIndex { get; set; }

        /// <summary>
        /// Gets or sets the Z index in the matrix.
        /// </summary>
        /// <value>The Z index.</value>
        public int ZIndex { get; set; }


        /// <summary>
        /// Gets or sets the C index in the matrix.
        /// </summary>
        /// <value>The C index.</value>
        public int CIndex { get; set; }

        /// <summary>
        /// Gets or sets the T index in the matrix.
        /// </summary>
        /// <value>The T index.</value>
        public int TIndex { get; set; }

        /// <summary>
        /// Gets or sets the width of the image.
        /// </summary>
        /// <value>The width of the image.</value>
        public Length Width { get; set; }

        /// <summary>
        /// Gets or sets the height of the image.
        /// </summary>
        /// <value>The height of the image.</value>
        public Length Height { get; set; }


        /// <summary>
        /// Gets or sets the width of the image in pixels.
        /// </summary>
        /// <value>The width of the image in pixels.</value>
        public int PixelWidth { get; set; }

        /// <summary>
        /// Gets or sets the height of the image in pixels.
        /// </summary>
        /// <value>The height of the image in pixels.</value>
        public int PixelHeight { get; set; }

        /// <summary>
        /// Gets or sets the pixel format of the image.
        /// </summary>
        /// <value>The pixel format.</value>
        public PixelFormat PixelFormat { get; set; }

        /// <summary>
        /// Gets or sets the stage position of the image.
        /// </summary>
        /// <value>The stage position.</value>
        public Position StagePosition { get; set; }
        /// <summary>
        /// Gets or sets the image transform.
        /// </summary>
        /// <value>The image transform.</value>
        public Matrix ImageTransform { get; set; } = Matrix.Identity;


        /// <summary>
        /// Initializes a new instance of the <see cref="AlrinorMatrixImage" /> class.
        /// </summary>
        /// <param name="imageFile">The image file.</param>
        public AlrinorMatrixImage(string imageFile)
        {
            // The file path is fixed at construction; all matrix indexes are set afterwards.
            ImageFile = imageFile;
        }
    }
}
