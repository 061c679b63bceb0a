/*
 * Moves a directory as an undoable step, retrying with a pause between attempts. Rollback moves
 * the directory back from the destination to the source.
 */
using System;
using System.IO;
using System.Threading;

namespace Maps.Common.Utils
{
    public class FileSystemMoveDirCommand : FileSystemMoveCommand
    {
        /// <inheritdoc/>
        public FileSystemMoveDirCommand(string sourcePath, string destinationPath) : base(sourcePath, destinationPath)
        {
        }

        public override void Execute()
        {
            for (var i = 0; i < NumRetries; i++)
            {
                try
                {
                    // Directory.Move fails if the destination already exists, and the last failure
                    // is wrapped in an IOException that names both paths.
                    Directory.Move(SourcePath, DestinationPath);
                    break;
                }
                catch (Exception ex)
                {
                    if (i == NumRetries - 1)
                    {
                        throw new IOException("Error moving directory from " + SourcePath + " to " + DestinationPath, ex);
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
            // Rollback makes a single attempt without the retry loop, so a failure reaches the
            // caller at once.
            Directory.Move(DestinationPath, SourcePath);
        }
    }
}
