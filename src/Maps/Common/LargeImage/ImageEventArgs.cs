using System;

namespace Maps.Common.LargeImage
{
    /// <summary>
    /// This class is the basic information for images.
    /// </summary>
    public class ImageEventArgs<TImage, TMeta> : EventArgs
    {
        /// <summary>
        /// Event payload that carries an image, optional metadata of any type, and optional text.
        /// All three stay settable after construction.
        /// </summary>
        public TImage Image { get; set; }
        public TMeta MetaData { get; set; }
        public String Text { get; set; }

        /// <summary>
        /// Basic constructor. Metadata and text are null.
        /// </summary>
        /// <param name="image">Image that triggered the event.</param>
        public ImageEventArgs( TImage image )
            : this( image, default(TMeta), null )
        {
        }

        /// <summary>
        /// Basic constructor. Text is null.
        /// </summary>
        /// <param name="image">Image that triggered the event.</param>
        /// <param name="metaData">Additional data about the image.</param>
        public ImageEventArgs( TImage image, TMeta metaData )
            : this( image, metaData, null )
        {
        }

        /// <summary>
        /// Full constructor.
        /// </summary>
        /// <param name="image">Image that triggered the event.</param>
        /// <param name="metaData">Additional data about the image.</param>
        /// <param name="text">Additional data about the image.</param>
        public ImageEventArgs( TImage image, TMeta metaData, String text )
        {
            this.Image = image;
            this.MetaData = metaData;
            this.Text = text;
        }
    }
}
