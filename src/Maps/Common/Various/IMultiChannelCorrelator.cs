/*
 * Builds a multi-channel image into a caller-supplied Bitmap from per-channel records and
 * parameters, returning a bool.
 */
using System.Drawing;

namespace Maps.Common.Various
{
    public interface IMultiChannelCorrelator
    {
        bool CreateMultiChannel(object imageRequestKey, MultiChannelCorrelator.ChannelImageRecord[] channelRecords,
            MultiChannelPreprocessParameters multiParams, Bitmap result);
    }
}
