using System;
using System.Linq;
using System.Windows.Media;

namespace Maps.Common.Utils.ZenvetoImageMatrix
{
    /// <summary>
    /// Represents a channel in an image matrix coming from ZENVETO.
    /// </summary>
    public class ZenvetoMatrixChannel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZenvetoMatrixChannel"/> class.
        /// </summary>
        /// <param name="imageMatrix">The image matrix containing the channel.</param>
        /// <param name="name">The name of the channel.</param>
        public ZenvetoMatrixChannel(ZenvetoImageMatrix imageMatrix, string name)
            : this(imageMatrix, name, Guid.NewGuid())
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenvetoMatrixChannel"/> class.
        /// </summary>
        /// <param name="imageMatrix">The image matrix containing the channel.</param>
        /// <param name="name">The name of the channel.</param>
        /// <param name="guid">The guid of the channel.</param>
        public ZenvetoMatrixChannel(ZenvetoImageMatrix imageMatrix, string name, Guid guid)
        {
            // The channel keeps a back reference to its matrix; the constructor does not add it to
            // the matrix's Channels list.
            ImageMatrix = imageMatrix;
            Name = name;
            Guid = guid;
            // New channels start visible.
            Visible = true;
        }

        /// <summary>
        /// Gets the image matrix containing the channel
        /// </summary>
        /// <value>The image matrix containing the channel.</value>
        public ZenvetoImageMatrix ImageMatrix { get; }

        /// <summary>
        /// Gets the guid of the channel
        /// </summary>
        /// <value>The guid of the channel.</value>
        public Guid Guid { get; }

        /// <summary>
        /// Gets the name of the channel
        /// </summary>
        /// <value>The name of the channel.</value>
        public string Name { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the channel is visible
        /// </summary>
        /// <value><c>true</c> if <see cref="Visible"/>; otherwise, <c>false</c>.</value>
        public bool Visible { get; set; }

        /// <summary>
        /// Gets or sets the color of the channel
        /// </summary>
        /// <value>The color.</value>
        public Color Color { get; set; }

        /// <summary>
        /// Gets or sets the pixel format of the channel
        /// </summary>
        /// <value>The pixel format.</value>
        public PixelFormat PixelFormat { get; set; }

        /// <summary>
        /// Gets or sets the camera range bits.
        /// </summary>
        /// <value>The camera range bits.</value>
        public int? CameraRangeBits { get; set; }

        /// <summary>
        /// Gets whether the channel is to be blended additively
        /// </summary>
        /// <value><c>true</c> if <see cref="IsAdditive"/>; otherwise, <c>false</c>.</value>
        public bool IsAdditive { get; set; }
    }
}
