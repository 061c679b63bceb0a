namespace Maps.Common.Utils
{
    public abstract class FileSystemCommand
    {
        /// <summary>
        /// Number of times to retry performing this action.
        /// </summary>
        public int NumRetries { get; set; } = 4;

        /// <summary>
        /// Amount of time to wait in between retries, in milliseconds.
        /// </summary>
        public int RetryTimeMS { get; set; } = 1000;

        /// <inheritdoc/>
        protected FileSystemCommand()
        {
        }

        /// <inheritdoc/>
        public abstract void Execute();

        /// <inheritdoc/>
        public abstract void Cleanup();

        /// <inheritdoc/>
        public abstract void Rollback();
    }
}
