using System;
using System.Linq;
using System.Windows.Media;

namespace Maps.Common.Utils.ZenvetoImageMatrix
{
    /// <summary>
    /// Represents an image in an image matrix coming from a ZENVETO ImageRepository.
    /// </summary>
    public class ZenvetoMatrixImage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZenvetoMatrixImage"/> class.
        /// </summary>
        /// <param name="imageMatrix">The image matrix the image belongs to.</param>
        public ZenvetoMatrixImage(ZenvetoImageMatrix imageMatrix)
            : this(imageMatrix, Guid.NewGuid())
        { }

        /// <summary>
        /// Gets the image transform.
        /// </summary>
        /// <value>The image transform.</value>
        public Matrix ImageTransform { get; } = Matrix.Identity;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenvetoMatrixImage"/> class.
        /// </summary>
        /// <param name="imageMatrix">The image matrix the image belongs to.</param>
        /// <param name="guid">The guid of the image.</param>
        public ZenvetoMatrixImage(ZenvetoImageMatrix imageMatrix, Guid guid)
        {
            // The image is not added to the matrix here; AddImage does that and sets the row,
            // column, plane and time frame counts.
            ImageMatrix = imageMatrix;
            Guid = guid;
        }

        /// <summary>
        /// Gets the image matrix the image belongs to.
        /// </summary>
        /// <value>The image matrix the image belongs to.</value>
        public ZenvetoImageMatrix ImageMatrix { get; }

        /// <summary>
        /// Gets the guid of the image.
        /// </summary>
        /// <value>The guid of the image.</value>
        public Guid Guid { get; }

        /// <summary>
        /// Gets or sets the index of the image inside the image matrix.
        /// </summary>
        /// <value>The index of the image inside the image matrix.</value>
        public ZenvetoMatrixIndex Index { get; set; }

        /// <summary>
        /// Gets or sets the path of the image file.
        /// </summary>
        /// <value>The path of the image file.</value>
        public string ImageFilePath { get; set; }

        /// <summary>
        /// Gets or sets the position of the image. May be null if no position was set.
        /// </summary>
        /// <value>The position of the image.</value>
        public ZenvetoPosition Position { get; set; }

        /// <summary>
        /// Gets or sets the time when the image was acquired.
        /// </summary>
        /// <value>The time when the image was acquired.</value>
        public DateTime AcquisitionTime { get; set; }

        /// <summary>
        /// Gets or sets the acquisition context id.
        /// </summary>
        /// <value>The acquisition context id.</value>
        public Guid AcquisitionContextGuid { get; set; }
    }
}
