namespace Maps.Common.Utils
{
    public abstract class FileSystemMoveCommand : FileSystemCommand
    {
        /// <summary>
        /// Holds the source and destination paths for move commands. The paths are stored as given.
        /// </summary>
        public string SourcePath { get; }
        public string DestinationPath { get; }

        /// <summary>
        /// Creates an instance of a Move command, providing the source & destination paths.
        /// </summary>
        /// <param name="sourcePath">Fully qualified source directory path</param>
        /// <param name="destinationPath">Fully qualified destination directory path</param>
        /// <inheritdoc/>
        protected FileSystemMoveCommand(string sourcePath, string destinationPath)
        {
            SourcePath = sourcePath;
            DestinationPath = destinationPath;
        }
    }
}
