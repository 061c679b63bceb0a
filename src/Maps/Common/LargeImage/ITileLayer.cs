/*
 * Declares a generic event delegate taking a sender and typed ImageEventArgs.
 */
namespace Maps.Common.LargeImage
{
    public delegate void ImageEventHandler<TImage, TMeta>(object sender, ImageEventArgs<TImage, TMeta> ev);
}
