using System;
using System.IO;
using System.Threading;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Moving/renaming requires that the destination directory must exist; otherwise an exception will be thrown.
    /// 
    /// Moving works for both renaming, as well as copying across drives.
    /// </summary>
    public class FileSystemMoveFileCommand : FileSystemMoveCommand
    {
        /// <inheritdoc/>
        public FileSystemMoveFileCommand(string sourcePath, string destinationPath) : base(sourcePath, destinationPath)
        {
        }

        public override void Execute()
        {
            for (var i = 0; i < NumRetries; i++)
            {
                try
                {
                    // The destination must not already exist, and its parent folder must exist.
                    File.Move(SourcePath, DestinationPath);
                    break;
                }
                catch (Exception ex)
                {
                    if (i == NumRetries - 1)
                    {
                        throw new IOException("Error moving file from " + SourcePath + " to " + DestinationPath, ex);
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
            // Rollback moves the file back with a single attempt and no retry.
            File.Move(DestinationPath, SourcePath);
        }
    }
}
