/*
 * Blends a set of input images into a caller-supplied output Bitmap.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Maps.Common.Various
{
    public interface IMultiChannelCorrelatorEx
    {
        void Run(IEnumerable<ImageToBlend> inputImages, Bitmap output);
    }
}
