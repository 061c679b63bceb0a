using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SystemInterface.IO;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Abstract base class for directory operations with progress/cancellation control.
    /// </summary>
    public abstract class DirectoryActionWithProgress : IDirectoryActionWithProgress
    {
        /// <inheritdoc cref= "IDirectoryActionWithProgress.ProgressChanged"/>
        public event EventHandler<double> ProgressChanged;

        /// <summary>
        /// Holds the last reported percentage, in the range 0 to 100.
        /// </summary>
        private double progress;
        /// <inheritdoc cref= "IDirectoryActionWithProgress.Progress"/>
        public double Progress
        {
            get { return progress; }
            // Every assignment raises ProgressChanged on the worker thread, even if the value has
            // not changed; subscribers must marshal to the UI themselves.
            protected set
            {
                progress = value;
                ProgressChanged?.Invoke(this, progress);
            }
        }

        /// <summary>
        /// Cancellation token used to cancel the operation in progress.
        /// </summary>
        protected CancellationToken CancellationToken;

        /// <summary>
        /// Wrapper to IDirectory interface from SystemInterface nuget package, used testing purposes.
        /// </summary>
        protected IDirectory DirectoryWrap;

        /// <summary>
        /// Wrapper to IFile interface from SystemInterface nuget package, used testing purposes.
        /// </summary>
        protected IFile FileWrap;

        /// <summary>
        /// Wrapper to IPath interface from SystemInterface nuget package, used testing purposes.
        /// </summary>
        protected IPath PathWrap;

        protected DirectoryActionWithProgress(IDirectory directoryWrap, IFile fileWrap, IPath pathWrap, CancellationToken cancellationToken) : this(directoryWrap, fileWrap, pathWrap, null, cancellationToken)
        {
        }

        /// <summary>
        /// Flat list built by ReadDirectory, with parents always listed before their children, so
        /// copying can create each folder before its contents.
        /// </summary>
        protected List<DirectoryItem> Items = new List<DirectoryItem>();

        protected List<string> FileExclusionList { get; } = new List<string>();

        // Added to meet codacy requirements.
        protected DirectoryActionWithProgress(IDirectory directoryWrap, IFile fileWrap, IPath pathWrap, List<string> fileExclusionList, CancellationToken cancellationToken)
        {
            DirectoryWrap = directoryWrap;
            FileWrap = fileWrap;
            PathWrap = pathWrap;

            if (fileExclusionList != null)
            {
                // The entries are copied so the caller's list cannot change the set mid-operation;
                // a null list means no exclusions.
                FileExclusionList.AddRange(fileExclusionList);
            }

            CancellationToken = cancellationToken;
        }

        protected class DirectoryItem
        {
            public string FullName { get; private set; }
            public string Name { get; private set; }

            public DirectoryItem(string name)
            {
                FullName = name;
                // Both separators are split, so Name is the last segment of a path on any
                // platform; a name without a separator is returned whole.
                Name = name.Split('\\', '/').Last();
            }
        }

        protected class DirectoryItem_File : DirectoryItem
        {
            public DirectoryItem_File(string name) : base(name)
            { }
        }

        protected class DirectoryItem_Subdir : DirectoryItem
        {
            public DirectoryItem_Subdir(string name) : base(name)
            {
            }
        }

        /// <summary>
        /// Recursive walk that adds each level's files and then its subfolders before descending,
        /// which keeps every folder ahead of its contents. Items is appended to, so callers must
        /// clear it first.
        /// </summary>
        protected void ReadDirectory(string directory)
        {
            foreach (var file in DirectoryWrap.GetFiles(directory))
            {
                Items.Add(new DirectoryItem_File(PathWrap.GetFullPath(file)));
            }

            var subDirs = DirectoryWrap.GetDirectories(directory);
            foreach (var subDir in subDirs)
            {
                Items.Add(new DirectoryItem_Subdir(PathWrap.GetFullPath(subDir)));
            }

            foreach (var subDir in subDirs)
            {
                ReadDirectory(subDir);
            }
        }

        /// <inheritdoc cref= "IDirectoryActionWithProgress.Start"/>
        public virtual void Start()
        {
            // The backing field is reset directly, so no ProgressChanged event fires for the reset
            // to zero.
            progress = 0;
            Items.Clear();
        }

        protected void Start_Internal(Action directoryAction)
        {
            try
            {
                // Runs the action on a pool thread but blocks the caller until it ends, so Start
                // is synchronous; Task.WaitAll wraps any failure in an AggregateException.
                Task.WaitAll(Task.Factory.StartNew(directoryAction));
            }
            catch (AggregateException ex)
            {
                // Cancellation is unwrapped into a plain OperationCanceledException so callers can
                // catch it directly; every other failure is rethrown still wrapped.
                if (ex.InnerException is OperationCanceledException)
                {
                    throw new OperationCanceledException("user cancelled out of directory action", ex);
                }
                throw;
            }
        }
    }
}
