namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// The states of a job.
    /// </summary>
    public enum JobState
    {
        /// <summary>
        /// Explicit values fix the numbers. Starting (3) comes after Stopping (2), so ordering by
        /// value does not follow the lifecycle.
        /// </summary>
        Idle = 0,
        Running = 1,
        Stopping = 2,
        Starting = 3,
        Completed = 4
    }
}
