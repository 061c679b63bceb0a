/*
 * Deletes a directory tree by deleting its files one at a time, so that progress and cancellation
 * can be reported, and then removes the emptied tree with one recursive delete. Progress counts
 * only files, because subdirectories are left to that final call.
 */
using System.Linq;
using System.Threading;
using SystemInterface.IO;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Deletes a directory.
    /// </summary>
    public class DirectoryDeleter : DirectoryActionWithProgress
    {
        private readonly string directoryToDeleteFullPath;

        public DirectoryDeleter(string directoryToDelete,
            IDirectory directoryWrap, IFile fileWrap,
            IPath pathWrap,
            CancellationToken cancellationToken)
            : base(directoryWrap, fileWrap, pathWrap, cancellationToken)
        {
            directoryToDeleteFullPath = pathWrap.GetFullPath(directoryToDelete);
        }

        /// <inheritdoc cref= "IDirectoryActionWithProgress.Start"/>
        public override void Start()
        {
            base.Start();
            Start_Internal(Delete);
        }


        private void Delete()
        {
            ReadDirectory(directoryToDeleteFullPath);

            // Progress
            var totalItemsToDelete = Items.Count(i => (i is DirectoryItem_File));
            var nItemsDeleted = 0;
            foreach (var item in Items)
            {
                // If the operation is cancelled here, the remaining files and all directories stay
                // in place.
                CancellationToken.ThrowIfCancellationRequested();

                if (item is DirectoryItem_File)
                {
                    FileWrap.Delete(item.FullName);

                    // Progress
                    Progress = (int)((100.0 * (++nItemsDeleted)) / totalItemsToDelete);
                }
            }

            // The recursive flag also removes the now-empty subdirectories, and this call still
            // runs when the tree held no files and progress was never raised.
            DirectoryWrap.Delete(directoryToDeleteFullPath, true);
        }
    }
}
