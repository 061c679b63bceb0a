/*
 * Creates cancellable directory operations that report progress. The copier accepts an optional
 * list of files to exclude, and the deleter removes a directory.
 */
using System.Collections.Generic;
using System.Threading;

namespace Maps.Common.Utils
{
    public interface IDirectoryActionFactory
    {
        IDirectoryActionWithProgress CreateDirectoryCopier(string sourceDirectory, string destinationDirectory, CancellationToken cancellationToken, List<string> fileExclusionList = null);
        IDirectoryActionWithProgress CreateDirectoryDeleter(string directoryToDelete, CancellationToken cancellationToken);
    }
}
