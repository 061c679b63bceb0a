/*
 * Copies one file as an undoable step, retrying a failed copy after a pause and deleting the copy
 * on rollback.
 */
using System;
using System.IO;
using System.Threading;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Copies a file
    /// 
    /// * Not that the parent directory of the target destination must exist otherwise an exception will be thrown.
    /// </summary>
    public class FileSystemCopyFileCommand : FileSystemCopyCommand
    {
        /// <inheritdoc/>
        public FileSystemCopyFileCommand(string sourcePath, string destinationPath) : base(sourcePath, destinationPath)
        { }

        public override void Execute()
        {
            for (var i = 0; i < NumRetries; i++)
            {
                try
                {
                    // File.Copy without the overwrite flag fails when the destination exists, so
                    // every retry then fails the same way.
                    File.Copy(SourcePath, DestinationPath);
                    break;
                }
                catch (Exception ex)
                {
                    // With the default four retries and a one-second wait, the command makes four
                    // attempts over about three seconds before it wraps the last error.
                    if (i == NumRetries - 1)
                    {
                        throw new IOException("Error copying file from " + SourcePath + " to " + DestinationPath, ex);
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
            File.Delete(DestinationPath);
        }
    }
}
