using System;
using System.IO;
using System.Threading;

namespace Maps.Common.Utils
{
    public class FileSystemCopyDirCommand : FileSystemCopyCommand
    {
        public FileSystemCopyDirCommand(string sourcePath, string destinationPath) : base(sourcePath, destinationPath)
        {
        }

        public override void Execute()
        {
            for (var i = 0; i < NumRetries; i++)
            {
                try
                {
                    // A retry after a partial copy hits the files already copied, because CopyTo
                    // does not overwrite them.
                    CopyDirectory(SourcePath, DestinationPath, true);
                    break;
                }
                catch (Exception ex)
                {
                    if (i == NumRetries - 1)
                    {
                        throw new IOException("Error copying directory from " + SourcePath + " to " + DestinationPath, ex);
                    }
                    Thread.Sleep(RetryTimeMS);
                }
            }
        }
        public override void Cleanup()
        {

        }

        public override void Rollback()
        {
            // Deletes the whole destination tree, including anything that was already there before
            // the copy.
            Directory.Delete(DestinationPath, true);
        }


        private void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dirInfo = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dirInfo.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dirInfo.FullName);

            // Cache directories before we start copying
            var dirs = dirInfo.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (var file in dirInfo.GetFiles())
            {
                var targetFilePath = Path.Combine(destinationDir, file.Name);
                // Fails if the target file already exists.
                file.CopyTo(targetFilePath);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                foreach (var subDir in dirs)
                {
                    var newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }
    }
}
