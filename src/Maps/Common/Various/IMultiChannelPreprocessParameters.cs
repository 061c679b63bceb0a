/*
 * Preprocessing parameters for a multi-channel image that hold a list of per-channel parameter
 * sets and support property-change notification.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Common.Pyramid;

namespace Maps.Common.Various
{
    public interface IMultiChannelPreprocessParameters : IPreprocessParameters, INotifyPropertyChanged
    {
        IList<IChannelPreprocessParameters> Channels { get; }
    }
}
