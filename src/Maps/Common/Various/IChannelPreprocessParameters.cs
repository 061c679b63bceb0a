/*
 * Per-channel settings with a visibility flag and string metadata, supporting property-change
 * notification.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Maps.Common.Various
{
    public interface IChannelPreprocessParameters : INotifyPropertyChanged
    {
        bool IsVisible { get; set; }
        IDictionary<string, string> Metadata { get; }
    }
}
