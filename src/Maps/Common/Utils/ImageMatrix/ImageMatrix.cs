using Rendario.Applications.Perseus.Base.Types;
using System.Collections.Generic;
using System.Windows.Media;

namespace Maps.Common.Utils.ImageMatrix
{
    /// <summary>
    ///  Structure for representing a multi-dimensional image set.  Files can be indexed by all dimensions and the single stage position
    /// for the upper left corner of the image indexed to 0,0,0,0 is estimated.
    /// </summary>
    public class ImageMatrix
    {
        /// <summary>
        /// List of RENDARIO channel names, if supplied.
        /// </summary>
        public List<string> ChannelNames { get; } = new List<string>();

        /// <summary>
        /// List of RENDARIO channel colors, if supplied.
        /// </summary>
        public List<Color> ChannelColors { get; } = new List<Color>();

        /// <summary>
        /// Collection of all files supplied with the supplied dimensional indexes.
        /// </summary>
        public List<MatrixImage> Images { get; } = new List<MatrixImage>();

        /// <summary>
        /// Images sorted by their indexing into a multi-dimensional array.  All images are expected to have the same pixel dimensions and
        /// the first is used to calculate any necessary transform parameters.
        /// </summary>
        public List<MatrixImage> IndexedImages { get; } = new List<MatrixImage>();

        /// <summary>
        /// A stage position for the upper left corner of the image.
        /// </summary>
        public Position StagePosition { get; set; }

        /// <summary>
        /// Despite the name, this returns the number of distinct Z indexes at the given X, Y, C and
        /// T, and not the highest Z. It returns 0 when nothing matches.
        /// </summary>
        public int GetMaxZ(int xIndex, int yIndex, int cIndex, int tIndex)
        {
            List<MatrixImage> zImages = Images.FindAll(image => image.XIndex == xIndex && image.YIndex == yIndex
                && image.CIndex == cIndex && image.TIndex == tIndex);
            List<int> zIndexes = new List<int>();
            foreach (MatrixImage im in zImages)
            {
                // Count unique Z's only.
                if (!zIndexes.Contains(im.ZIndex))
                {
                    zIndexes.Add(im.ZIndex);
                }
            }

            return zIndexes.Count;
        }

        /// <summary>
        /// Returns the highest XIndex, starting from 0, so it returns 0 for an empty list and never
        /// returns a negative value.
        /// </summary>
        public int GetMaxX()
        {
            int maxX = 0;
            foreach (MatrixImage im in Images)
            {
                if (im.XIndex > maxX)
                {
                    maxX = im.XIndex;
                }
            }

            return maxX;
        }

        /// <summary>
        /// Returns the highest YIndex, starting from 0, so it returns 0 for an empty list and never
        /// returns a negative value.
        /// </summary>
        public int GetMaxY()
        {
            int maxY = 0;
            foreach (MatrixImage im in Images)
            {
                if (im.YIndex > maxY)
                {
                    maxY = im.YIndex;
                }
            }

            return maxY;
        }

        /// <summary>
        /// Returns the count of distinct T indexes at the given X, Y and C, so gaps in T are not
        /// counted.
        /// </summary>
        public int GetMaxT(int xIndex, int yIndex, int cIndex)
        {
            List<MatrixImage> zImages = Images.FindAll(image => image.XIndex == xIndex && image.YIndex == yIndex && image.CIndex == cIndex);
            List<int> zIndexes = new List<int>();
            foreach (MatrixImage im in zImages)
            {
                // Count unique T's only.
                if (!zIndexes.Contains(im.TIndex))
                {
                    zIndexes.Add(im.TIndex);
                }
            }

            return zIndexes.Count;
        }

        /// <summary>
        /// Returns the count of distinct C indexes at the given X and Y position.
        /// </summary>
        public int GetMaxC(int xIndex, int yIndex)
        {
            List<MatrixImage> zImages = Images.FindAll(image => image.XIndex == xIndex && image.YIndex == yIndex);
            List<int> zIndexes = new List<int>();
            foreach (MatrixImage im in zImages)
            {
                // Count unique C's only.
                if (!zIndexes.Contains(im.CIndex))
                {
                    zIndexes.Add(im.CIndex);
                }
            }

            return zIndexes.Count;
        }
    }
}
