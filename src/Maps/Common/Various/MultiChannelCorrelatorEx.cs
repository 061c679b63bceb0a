/*
 * Adapts a sequence of ImageToBlend inputs to one blocking call on the wrapped correlator,
 * building a channel record and a copied ChannelParameters for each input, in input order, and
 * having the blend written into output.
 */
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using OurGuid = System.Guid;

namespace Maps.Common.Various
{
    /// <summary>
    /// Public class additionnal to MultiChannelCorrelator for reusing.
    /// </summary>
    public class MultiChannelCorrelatorEx : IMultiChannelCorrelatorEx {

        private readonly IMultiChannelCorrelator multiChannelCorrelator;

        public MultiChannelCorrelatorEx(IMultiChannelCorrelator multiChannelCorrelator) {
            this.multiChannelCorrelator = multiChannelCorrelator;
        }

        public void Run(IEnumerable<ImageToBlend> inputImages, Bitmap output) {
            IList<ImageToBlend> inputImagesList = inputImages.ToList();
            MultiChannelCorrelator.ChannelImageRecord[] channelImageRecords = inputImages
                .Select(ConvertToChannelImageRecord)
                .ToArray();

            MultiChannelPreprocessParameters multiChannelPreprocessParameters =
                new MultiChannelPreprocessParameters(channelImageRecords.Length);
            // Channel i takes the blend parameters of input i, so records and parameters stay
            // aligned by index.
            for (var i = 0; i < channelImageRecords.Length; i++)
            {
                ((ChannelParameters)multiChannelPreprocessParameters.Channels[i]).CopyFrom(inputImagesList[i].BlendParameters);
            }

            // A fresh key for every call, so this request never joins a request queued by another
            // caller.
            OurGuid multiFileKey = OurGuid.NewGuid();
            this.multiChannelCorrelator.CreateMultiChannel(
                        multiFileKey,
                        channelImageRecords,
                        multiChannelPreprocessParameters,
                        output);
        }

        private static MultiChannelCorrelator.ChannelImageRecord ConvertToChannelImageRecord(ImageToBlend input) 
        {
            return new MultiChannelCorrelator.ChannelImageRecord(input.Image, input.OriginalPixelDepth);
        }
    }
}
