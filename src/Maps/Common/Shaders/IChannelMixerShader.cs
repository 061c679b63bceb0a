/*
 * Mixes a list of channel sources into one pixel buffer, returned as bytes.
 */
using System.Collections.Generic;

namespace Maps.Common.Shaders
{
    public interface IChannelMixerShader
    {
        byte[] Run(IList<ChannelMixerSource> sources);
    }
}
