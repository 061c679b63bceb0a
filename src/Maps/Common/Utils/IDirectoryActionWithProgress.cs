/*
 * Directory operation started by Start that exposes its progress as a property and an event.
 */
using System;

namespace Maps.Common.Utils
{
    public interface IDirectoryActionWithProgress
    {
        double Progress { get; }
        event EventHandler<double> ProgressChanged;

        void Start();
    }
}
