namespace Maps.Common.Utils
{
    /// <summary>
    /// Holds the source and destination paths for copy commands. The paths are stored as given and
    /// never normalized.
    /// </summary>
    public abstract class FileSystemCopyCommand : FileSystemCommand
    {
        public string SourcePath { get; }
        public string DestinationPath { get; }

        /// <summary>
        /// Creates an instance of a Copy command, providing the source & destination paths.
        /// </summary>
        /// <param name="sourcePath">Fully qualified source directory path</param>
        /// <param name="destinationPath">Fully qualified destination directory path</param>
        /// <inheritdoc/>
        protected FileSystemCopyCommand(string sourcePath, string destinationPath)
        {
            SourcePath = sourcePath;
            DestinationPath = destinationPath;
        }
    }
}
