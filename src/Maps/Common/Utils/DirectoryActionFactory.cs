/*
 * Builds directory copy and delete operations that share one set of path, file and directory
 * wrappers created by the parameterless constructor. Each call returns a new object with its own
 * inputs, and the file system work runs only when Start is called on that object.
 */
using System.Collections.Generic;
using System.Threading;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Factory for creating directory actions
    /// </summary>
    public class DirectoryActionFactory : IDirectoryActionFactory
    {
        private readonly SystemInterface.IO.IPath pathWrapper;
        private readonly SystemInterface.IO.IFile fileWrapper;
        private readonly SystemInterface.IO.IDirectory directoryWrapper;

        /// <summary>
        /// Ctor.
        /// </summary>
        public DirectoryActionFactory()
        {
            // These wrappers go to the real file system, and the same three instances are handed
            // to every operation this factory creates.
            pathWrapper = new SystemWrapper.IO.PathWrap();
            fileWrapper = new SystemWrapper.IO.FileWrap();
            directoryWrapper = new SystemWrapper.IO.DirectoryWrap();
        }

        /// <inheritdoc cref="IDirectoryActionFactory.CreateDirectoryCopier"/>
        public IDirectoryActionWithProgress CreateDirectoryCopier(string sourceDirectory, string destinationDirectory, CancellationToken cancellationToken, List<string> fileExclusionList)
        {
            // fileExclusionList may be null, and the base class then keeps an empty exclusion
            // list.
            return new DirectoryCopier(sourceDirectory, destinationDirectory, directoryWrapper, fileWrapper, pathWrapper, fileExclusionList, cancellationToken);
        }

        /// <inheritdoc cref="IDirectoryActionFactory.CreateDirectoryDeleter"/>
        public IDirectoryActionWithProgress CreateDirectoryDeleter(string directoryToDelete, CancellationToken cancellationToken)
        {
            return new DirectoryDeleter(directoryToDelete, directoryWrapper, fileWrapper, pathWrapper, cancellationToken);
        }
    }
}
