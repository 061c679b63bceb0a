/*
 * Deletes a directory in two phases so the step can be undone. Execute renames the directory to a
 * free sibling name ending in _toDelete, Rollback moves it back, and Cleanup deletes the renamed
 * tree for good.
 */
using System;
using System.IO;
using System.Threading;

namespace Maps.Common.Utils
{
    public class FileSystemDeleteDirCommand : FileSystemDeleteCommand
    {
        public FileSystemDeleteDirCommand(string path) : base(path)
        {
        }

        public override void Execute()
        {
            for (var i = 0; i < NumRetries; i++)
            {
                try
                {
                    // The free name is chosen again on each attempt: if Path_toDelete exists,
                    // Path_toDelete_0, then Path_toDelete_1, and so on are tried.
                    BackupPath = GetUniquePath(Path + "_toDelete");
                    Directory.Move(Path, BackupPath);
                    break;
                }
                catch (Exception ex)
                {
                    if (i == NumRetries - 1)
                    {
                        throw new IOException("Error deleting directory " + Path, ex);
                    }
                    Thread.Sleep(RetryTimeMS);
                }
            }
        }

        public override void Cleanup()
        {
            Directory.Delete(BackupPath, true);
        }

        public override void Rollback()
        {
            Directory.Move(BackupPath, Path);
        }
    }
}
