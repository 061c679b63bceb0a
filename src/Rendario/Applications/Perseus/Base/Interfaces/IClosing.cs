/*
 * Declares a Closing event, an IsClosing flag and a SetClosed method.
 */
using System;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    public interface IClosing
    {
        event EventHandler Closing;
        bool IsClosing { get; }
        void SetClosed();
    }
}
