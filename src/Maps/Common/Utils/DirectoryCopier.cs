/*
 * Copies a source directory tree into a destination directory, reporting progress as a
 * whole-number percentage and stopping when the token is cancelled. Start resets the shared state,
 * then runs Copy on a task and waits for it. Copy first collects every file and subdirectory below
 * the source through ReadDirectory, then creates the destination root and walks the collected
 * items in order. Each item's destination is its path relative to the source, joined to the
 * destination root. Files whose last name segment matches an exclusion entry, ignoring case, are
 * not copied.
 */
using System.Collections.Generic;
using System.Threading;
using SystemInterface.IO;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Copies a directory.
    /// </summary>
    public class DirectoryCopier : DirectoryActionWithProgress
    {
        private readonly string fullSourceDirectoryPath;
        private readonly string fullDestinationDirectoryPath;

        public DirectoryCopier(string sourceDirectory, string destinationDirectory,
            IDirectory directoryWrap, IFile fileWrap,
            IPath pathWrap,
            List<string> fileExclusionList,
            CancellationToken cancellationToken) :
            base(directoryWrap, fileWrap, pathWrap, fileExclusionList, cancellationToken)
        {
            // Full paths are needed because item paths are cut by the source length and the
            // following separator; a relative source would misalign the substring.
            fullSourceDirectoryPath = pathWrap.GetFullPath(sourceDirectory);
            fullDestinationDirectoryPath = pathWrap.GetFullPath(destinationDirectory);
        }

        // Overload to meet codacy requirements.
        public DirectoryCopier(string sourceDirectory, string destinationDirectory, CancellationToken cancellationToken,
            List<string> fileExclusionList = null)
             : this(sourceDirectory, 
                 destinationDirectory, 
                 new SystemWrapper.IO.DirectoryWrap(), 
                 new SystemWrapper.IO.FileWrap(),
                 new SystemWrapper.IO.PathWrap(),
                 fileExclusionList,
                 cancellationToken)
        {
        }

        /// <inheritdoc cref= "IDirectoryActionWithProgress.Start"/>
        public override void Start()
        {
            // The base Start must run first so items from an earlier run are cleared before
            // ReadDirectory refills the list.
            base.Start();
            Start_Internal(Copy);
        }

        private void Copy()
        {
            ReadDirectory(fullSourceDirectoryPath);
            DirectoryWrap.CreateDirectory(fullDestinationDirectoryPath);

            // Progress
            var nItemsCopied = 0;
            // ReadDirectory adds a level's subdirectories before recursing into them, so each
            // subdirectory is listed before its own contents and exists at the destination before
            // files are copied into it.
            foreach (var item in Items)
            {
                // Cancellation is checked before each item, so items already copied stay in place,
                // and Start_Internal rethrows the cancellation as an OperationCanceledException.
                CancellationToken.ThrowIfCancellationRequested();

                if (item is DirectoryItem_File)
                {
                    if (ShouldFileBeSkipped(item.Name))
                    {
                        // A skipped file still counts toward progress, so a run with exclusions reaches 100.
                        Progress = (int)((100.0 * (++nItemsCopied)) / Items.Count);
                        continue;
                    }

                    // Example: with source C:\src and item C:\src\a\b.txt, Substring gives
                    // \a\b.txt, TrimStart gives a\b.txt, and combining with C:\dst yields
                    // C:\dst\a\b.txt.
                    var fullSubPath = item.FullName.Substring(fullSourceDirectoryPath.Length)
                        .TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                    var fullDestinationPath = PathWrap.Combine(fullDestinationDirectoryPath, fullSubPath);
                    // The third argument overwrites an existing destination file.
                    FileWrap.Copy(item.FullName, fullDestinationPath, true);
                }
                else if (item is DirectoryItem_Subdir)
                {
                    var fullSubPath = item.FullName.Substring(fullSourceDirectoryPath.Length)
                        .TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                    var fullSubDirPath = PathWrap.Combine(fullDestinationDirectoryPath, fullSubPath);
                    DirectoryWrap.CreateDirectory(fullSubDirPath);
                }
                else
                {
                    throw new System.NotImplementedException("missing implemenation for copying type " + item.GetType().Name);
                }

                // Progress
                Progress = (int)((100.0 * (++nItemsCopied)) / Items.Count);
            }
        }

        private bool ShouldFileBeSkipped(string fileName)
        {
            // Only the file's last name segment is compared, so an entry matches a file of that
            // name in any subdirectory, and an entry that contains a path separator never matches.
            var comparisonType = System.StringComparison.InvariantCultureIgnoreCase;
            foreach (var excludedFileName in FileExclusionList)
            {
                if (excludedFileName.Equals(fileName, comparisonType))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
