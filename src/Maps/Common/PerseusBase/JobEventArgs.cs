using System;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// Event data naming the job an event is about.
    /// </summary>
    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(IJob job)
        {
            Job = job;
        }

        public IJob Job { get; }
    }
}
