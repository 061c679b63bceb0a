using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.Utils.ZenvetoImageMatrix
{
    /// <summary>
    /// Represents an image matrix coming from a ZENVETO ImageRepository.
    /// </summary>
    public class ZenvetoImageMatrix
    {
        /// <summary>
        /// Gets the channels of the image matrix.
        /// </summary>
        /// <value>The channels of the image matrix.</value>
        public List<ZenvetoMatrixChannel> Channels { get; } = new List<ZenvetoMatrixChannel>();
        /// <summary>
        /// The counts are one past the highest index added so far, not the number of distinct
        /// values; they only grow until Clear.
        /// </summary>
        private int numRows;
        private int numColumns;
        private int numPlanes;
        private int numTimeFrames;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenvetoImageMatrix"/> class.
        /// </summary>
        /// <param name="name">The name of the image matrix</param>
        public ZenvetoImageMatrix(string name)
            : this(name, Guid.NewGuid())
        { }

        private List<ZenvetoMatrixImage> images = new List<ZenvetoMatrixImage>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenvetoImageMatrix"/> class.
        /// </summary>
        /// <param name="name">The name of the image matrix.</param>
        /// <param name="guid">The guid of the image matrix.</param>
        public ZenvetoImageMatrix(string name, Guid guid)
        {
            Guid = guid;
            Name = name;
            Visible = true;
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // Channels are not cleared here, only images and their counts.
            images.Clear();
            numRows = 0;
            numColumns = 0;
            numPlanes = 0;
            numTimeFrames = 0;
        }

        /// <summary>
        /// Gets the guid of the image matrix.
        /// </summary>
        /// <value>The guid of the image matrix.</value>
        public Guid Guid { get; }

        /// <summary>
        /// Gets the name of the image matrix.
        /// </summary>
        /// <value>The name of the image matrix.</value>
        public string Name { get; }

        /// <summary>
        /// Gets or sets a value indicating whether [visible].
        /// </summary>
        /// <value><c>true</c> if [visible]; otherwise, <c>false</c>.</value>
        public bool Visible { get; set; }

        /// <summary>
        /// Gets or sets the rotation.
        /// </summary>
        /// <value>The rotation.</value>
        public Angle Rotation { get; set; }

        /// <summary>
        /// Gets or sets the width of a single tile.
        /// </summary>
        /// <value>The width of a single tile.</value>
        public Length TileWidth { get; set; }

        /// <summary>
        /// Gets or sets the height of a single tile.
        /// </summary>
        /// <value>The height of a single tile.</value>
        public Length TileHeight { get; set; }

        /// <summary>
        /// Gets or sets the width of a single tile in pixels.
        /// </summary>
        /// <value>The width of a single tile in pixels.</value>
        public int TilePixelWidth { get; set; }

        /// <summary>
        /// Gets or sets the height of a single tile in pixels.
        /// </summary>
        /// <value>The height of a single tile in pixels.</value>
        public int TilePixelHeight { get; set; }

        /// <summary>
        /// Gets the number of rows in the image matrix.
        /// </summary>
        /// <value>The number of rows in the image matrix.</value>
        public int NumRows
        {
            get { return numRows; }
        }

        /// <summary>
        /// Gets the number of columns in the image matrix.
        /// </summary>
        /// <value>The number of columns in the image matrix.</value>
        public int NumColumns
        {
            get { return numColumns; }
        }

        /// <summary>
        /// Gets the number of planes in the image matrix.
        /// </summary>
        /// <value>The number of planes in the image matrix.</value>
        public int NumPlanes
        {
            get { return numPlanes; }
        }

        /// <summary>
        /// Gets the number of time frames in the image matrix.
        /// </summary>
        /// <value>The number of time frames in the image matrix.</value>
        public int NumTimeFrames
        {
            get { return numTimeFrames; }
        }

        /// <summary>
        /// Gets the images in the image matrix.
        /// </summary>
        /// <value>The images in the image matrix.</value>
        public IReadOnlyList<ZenvetoMatrixImage> Images
        {
            // Returns a read-only wrapper; images are added only through AddImage so that the
            // counts stay in step.
            get { return images.AsReadOnly(); }
        }

        /// <summary>
        /// Adds a ZENVETO image as a part of the image matrix.
        /// </summary>
        /// <param name="image">The image which will be added to the image matrix.</param>
        public void AddImage(ZenvetoMatrixImage image)
        {
            // Counts are widened before the duplicate check, so replacing an image still updates
            // them.
            if (image.Index.Row >= numRows)
            {
                numRows = image.Index.Row + 1;
            }
            if (image.Index.Column >= numColumns)
            {
                numColumns = image.Index.Column + 1;
            }
            if (image.Index.Plane >= numPlanes)
            {
                numPlanes = image.Index.Plane + 1;
            }
            if (image.Index.TimeFrame >= numTimeFrames)
            {
                numTimeFrames = image.Index.TimeFrame + 1;
            }
            // An image whose index matches an existing one replaces it, so each index holds at
            // most one image.
            int idx = images.FindIndex(i => i.Index == image.Index);
            if (idx < 0)
            {
                images.Add(image);
            }
            else
            {
                images[idx] = image;
            }
        }

        /// <summary>
        /// Gets the image with the specified index in the image matrix.
        /// </summary>
        /// <param name="index">The index of the image to be obtained.</param>
        /// <returns>
        /// The image with the specified index if it is available, otherwise null.
        /// </returns>
        public ZenvetoMatrixImage GetImage(ZenvetoMatrixIndex index)
        {
            // Returns null when no image has that index.
            return images.FirstOrDefault(i => i.Index == index);
        }
    }
}
