using System.IO;

namespace Maps.Common.Utils
{
    public abstract class FileSystemDeleteCommand : FileSystemCommand
    {
        /// <summary>
        /// The item to delete. Execute moves it aside to BackupPath, and only Cleanup removes it
        /// for good.
        /// </summary>
        public string Path { get; }

        public string BackupPath { get; protected set; }

        /// <inheritdoc/>
        protected FileSystemDeleteCommand(string path)
        {
            this.Path = path;
        }

        /// <inheritdoc/>
        protected string GetUniquePath(string originalPath)
        {
            // Returns the original path if it is free. Otherwise suffixes are tried in order, for
            // example x.toDelete_0 and then x.toDelete_1. The check and the later move are not
            // atomic.
            var testPath = originalPath;
            int counter = 0;
            while (File.Exists(testPath) || Directory.Exists(testPath))
            {
                // Add a number to the end of the path, starting at 0, then incrementing until a unique path is found
                testPath = originalPath + "_" + counter.ToString();
                counter++;
            }

            return testPath;
        }
    }
}
