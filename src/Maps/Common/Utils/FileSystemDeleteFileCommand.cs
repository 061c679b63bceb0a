/*
 * Deletes a file in two phases so the step can be undone. Execute renames the file to a free name
 * ending in .toDelete, Rollback moves it back, and Cleanup removes it for good.
 */
using System;
using System.IO;
using System.Threading;

namespace Maps.Common.Utils
{
    public class FileSystemDeleteFileCommand : FileSystemDeleteCommand
    {
        public FileSystemDeleteFileCommand(string path) : base(path)
        {
        }

        public override void Execute()
        {
            for (var i = 0; i < NumRetries; i++)
            {
                try
                {
                    // Example: for a.txt when a.txt.toDelete already exists, the file moves to
                    // a.txt.toDelete_0.
                    BackupPath = GetUniquePath(Path + ".toDelete");
                    File.Move(Path, BackupPath);
                    break;
                }
                catch (Exception ex)
                {
                    if (i == NumRetries - 1)
                    {
                        throw new IOException("Error deleting file " + Path, ex);
                    }
                    Thread.Sleep(RetryTimeMS);
                }
            }
        }

        public override void Cleanup()
        {
            // Until Cleanup runs, the file's content remains under BackupPath, which is what lets
            // Rollback restore it.
            File.Delete(BackupPath);
        }

        public override void Rollback()
        {
            File.Move(BackupPath, Path);
        }
    }
}
