using System;
using Rendario.Applications.Perseus.Base.Types;
using System.Runtime.Serialization.Formatters.Binary;

namespace Maps.Common.Various
{
    /// <summary>
    /// Interface for managing busy state
    /// </summary>
    public interface IBusy
    {
        /// <summary>
        /// Get the busy state
        /// </summary>
        bool IsBusy { get; }

        /// <summary>
        /// Notifies when the busy state is changed
        /// </summary>
        event EventHandler<EventArgs<bool>> IsBusyChanged;
    }
}
