/*
 * Copies a source directory tree to a destination, either on the calling thread (Run) or on a
 * BackgroundWorker (RunInBackground). Both entry points first walk the source tree into a flat
 * list of files and subdirectories, create the destination root, then process the list in order
 * and raise ProgressChanged after each item. Started and Finished hand out a cancel handler;
 * calling it sets a flag that is checked under a lock before each item and stops the copy by
 * throwing. Failures, including cancellation, are logged and stored in Exception rather than
 * rethrown, and Finished reports that value before IsRunning is cleared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using Maps.Common.Properties;


namespace Maps.Common.Various
{

	/// <summary>
	/// Carries the integer percentage computed after each processed item; it lies between 0 and
	/// 100.
	/// </summary>
	public class DirectoryCopyProgressChangedEventArgs : EventArgs
	{
		public int ProgressPercentage { get; private set; }

		public DirectoryCopyProgressChangedEventArgs(int percentage)
		{
			ProgressPercentage = percentage;
		}
	}


	/// <summary>
	/// The cancel handler is the copier's OnCancel; invoking it with any sender and arguments
	/// requests cancellation.
	/// </summary>
	public class DirectoryCopyStartedEventArgs : EventArgs
	{
		public EventHandler CancelHandler { get; private set; }

		public DirectoryCopyStartedEventArgs(EventHandler cancelHandler)
		{
			CancelHandler = cancelHandler;
		}
	}


	/// <summary>
	/// Exception is null when every item was processed, otherwise the exception that ended the run,
	/// including the one thrown for cancellation.
	/// </summary>
	public class DirectoryCopyFinishedEventArgs : EventArgs
	{
		public EventHandler CancelHandler { get; private set; }
		public Exception Exception { get; private set; }

		public DirectoryCopyFinishedEventArgs(EventHandler cancelHandler, Exception ex)
		{
			CancelHandler = cancelHandler;
			Exception = ex;
		}
	}


	public sealed class DirectoryCopier : IDisposable
	{
		/// <summary>
		/// Entry in the flattened work list; Name is an absolute path from Path.GetFullPath, and
		/// the subclass decides whether the loop copies a file or creates a directory.
		/// </summary>
		private class DirectoryItem
		{
			public string Name { get; private set; }

			public DirectoryItem(string name)
			{
				Name = name;
			}
		}
		private class DirectoryItem_File : DirectoryItem
		{
			public DirectoryItem_File(string name)
				: base(name) { }
		}
		private class DirectoryItem_Subdir : DirectoryItem
		{
			public DirectoryItem_Subdir(string name)
				: base(name) { }
		}


		/// <summary>
		/// Cleared at the start of each run and filled by ReadDirectory so that each directory
		/// entry precedes everything inside it.
		/// </summary>
		private List<DirectoryItem> copyItems = new List<DirectoryItem>();

		private object isRunningLock = new object();

		private BackgroundWorker workerThread = null;

		// Make sure that every path is stored as two copies:  One "raw" and one with Path.GetFullPath applied
		private bool isRunning = false;
		private string srcPath = null, fullSrcPath = null;
		public string SrcPath
		{
			get
			{
				return this.srcPath;
			}
			set
			{
				if (this.srcPath != value)
				{
					this.srcPath = value;
					// Trailing separators are trimmed so that fullSrcPath.Length + 1 skips exactly
					// one separator when relative names are cut out. For example, "C:\src\"
					// becomes "C:\src" (length 6), and "C:\src\a.txt".Substring(7) gives "a.txt".
					this.fullSrcPath = System.IO.Path.GetFullPath(this.srcPath).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
				}
			}
		}
		public string FullSrcPath
		{
			get
			{
				return this.fullSrcPath;
			}
		}
		public string SrcFileFilter { get; set; } = "*";
		private bool cancelled = false;
		private string destPath = null, fullDestPath = null;
		public string DestPath
		{
			get
			{
				return this.destPath;
			}
			set
			{
				if (this.destPath != value)
				{
					this.destPath = value;
					// The destination is not trimmed because it is only passed to Path.Combine and
					// Directory.CreateDirectory, which accept a trailing separator.
					this.fullDestPath = System.IO.Path.GetFullPath(this.destPath);
				}
			}
		}
		public string FullDestPath
		{
			get
			{
				return this.fullDestPath;
			}
		}
		/// <summary>
		/// Locked because the flag is written on the worker thread when a background run ends and
		/// is read from other threads.
		/// </summary>
		public bool IsRunning
		{
			get
			{
				lock (this.isRunningLock)
				{
					return this.isRunning;
				}
			}
			set
			{
				lock (this.isRunningLock)
				{
					if (this.isRunning != value)
					{
						this.isRunning = value;
					}
				}
			}
		}
		public Exception Exception { get; private set; }


		public event EventHandler<DirectoryCopyStartedEventArgs> Started;

		private void OnStarted()
		{
			if (Started != null)
			{
				// Subscribers receive OnCancel so they can stop the run without a reference to the
				// copier.
				this.Started(this, new DirectoryCopyStartedEventArgs(this.OnCancel));
			}
		}


		public event EventHandler<DirectoryCopyFinishedEventArgs> Finished;

		private void OnFinished()
		{
			if (Finished != null)
			{
				// Exception is read at this moment, so it is null after a complete run.
				this.Finished(this, new DirectoryCopyFinishedEventArgs(this.OnCancel, this.Exception));
			}
		}


		public event EventHandler<DirectoryCopyProgressChangedEventArgs> ProgressChanged;

		private void OnProgressChanged(int percentage)
		{
			if (ProgressChanged != null)
			{
				this.ProgressChanged(this, new DirectoryCopyProgressChangedEventArgs(percentage));
			}
		}


		private object syncObject = new object();
		/// <summary>
		/// Cancellation takes effect only at the check before the next item; an item already being
		/// copied runs to completion.
		/// </summary>
		private void OnCancel(object sender, EventArgs e)
		{
			lock (this.syncObject)
			{
				this.cancelled = true;
			}
		}

		public DirectoryCopier()
		{
			this.Exception = null;
			this.cancelled = false;
		}

		/// <summary>
		/// Adds this directory's matching files, then all its immediate subdirectories
		/// (SrcFileFilter is not applied to them), then recurses into each subdirectory. Because of
		/// this order, every directory is created before any file inside it is copied, and empty
		/// directories are recreated too.
		/// </summary>
		private void ReadDirectory(string srcDirectory)
		{
			string[] files = System.IO.Directory.GetFiles(srcDirectory, this.SrcFileFilter);
			foreach (string file in files)
			{
				this.copyItems.Add(new DirectoryItem_File(System.IO.Path.GetFullPath(file)));
			}
			string[] subDirs = System.IO.Directory.GetDirectories(srcDirectory);
			foreach (string subDir in subDirs)
			{
				this.copyItems.Add(new DirectoryItem_Subdir(System.IO.Path.GetFullPath(subDir)));
			}
			foreach (string subDir in subDirs)
			{
				ReadDirectory(subDir);
			}
		}

		/// <summary>
		/// Throws NotSupportedException while a copy is running; otherwise it resets the state and
		/// returns as soon as the worker has started.
		/// </summary>
		public void RunInBackground()
		{
			if (this.IsRunning)
			{
				throw new NotSupportedException();
			}
			this.cancelled = false;
			this.Exception = null;
			// IsRunning is set before the worker starts, so a second call made before the worker
			// runs already throws.
			this.IsRunning = true;
			this.copyItems.Clear();
			this.OnStarted();
			this.workerThread = new BackgroundWorker();
			// DoWork runs on a thread-pool thread, so ProgressChanged and Finished are raised
			// there, while Started was raised synchronously on the caller's thread.
			workerThread.DoWork += RunInternal;
			workerThread.RunWorkerAsync();
		}
		private void RunInternal(object sender, DoWorkEventArgs e)
		{
			try
			{
				ReadDirectory(srcPath);

				System.IO.Directory.CreateDirectory(fullDestPath);

				int currentItem = 0;
				foreach (DirectoryItem copyItem in copyItems)
				{
					lock (this.syncObject)
					{
						if (this.cancelled)
						{
							throw new Exception("Cancelled by user");
						}
					}
					if (copyItem is DirectoryItem_File)
					{
						// Cuts the source root and its separator off the absolute path, so the
						// same relative path is recreated under the destination.
						string srcShortName = copyItem.Name.Substring(this.fullSrcPath.Length + 1);
						string destName = System.IO.Path.Combine(this.fullDestPath, srcShortName);
						// Without the overwrite flag, File.Copy throws if the target already
						// exists, which ends the run with that error in Exception.
						System.IO.File.Copy(copyItem.Name, destName);
					}
					else if (copyItem is DirectoryItem_Subdir)
					{
						string srcShortName = copyItem.Name.Substring(this.fullSrcPath.Length + 1);
						string destName = System.IO.Path.Combine(this.fullDestPath, srcShortName);
						System.IO.Directory.CreateDirectory(destName);
					}
					currentItem++;
					// Integer percentage of items processed: with 3 items the values are 33, 66
					// and 100. An empty source raises no progress events.
					OnProgressChanged(100 * currentItem / copyItems.Count);
				}
			}
			catch (Exception ex)
			{
				// Any failure, including the "Cancelled by user" exception, ends the loop here; it
				// is recorded for Finished and is not rethrown.
				Log.Error("Error copying pyramid files", ex);
				Exception = ex;
			}
			finally
			{
				// Finished is raised while IsRunning is still true, so a handler that calls Run or
				// RunInBackground gets NotSupportedException.
				OnFinished();
				IsRunning = false;
			}
		}

		/// <summary>
		/// Same sequence as the background path but blocking; all events are raised on the calling
		/// thread, and the method returns after Finished.
		/// </summary>
		public void Run()
		{
			if (this.IsRunning)
			{
				throw new NotSupportedException();
			}
			this.cancelled = false;
			this.Exception = null;
			this.IsRunning = true;
			this.copyItems.Clear();
			this.OnStarted();
			try
			{
				ReadDirectory(srcPath);

				System.IO.Directory.CreateDirectory(fullDestPath);

				int currentItem = 0;
				foreach (DirectoryItem copyItem in copyItems)
				{
					lock (this.syncObject)
					{
						if (this.cancelled)
						{
							throw new Exception("Cancelled by user");
						}
					}
					if (copyItem is DirectoryItem_File)
					{
						string srcShortName = copyItem.Name.Substring(this.fullSrcPath.Length + 1);
						string destName = System.IO.Path.Combine(this.fullDestPath, srcShortName);
						System.IO.File.Copy(copyItem.Name, destName);
					}
					else if (copyItem is DirectoryItem_Subdir)
					{
						string srcShortName = copyItem.Name.Substring(this.fullSrcPath.Length + 1);
						string destName = System.IO.Path.Combine(this.fullDestPath, srcShortName);
						System.IO.Directory.CreateDirectory(destName);
					}
					currentItem++;
					OnProgressChanged(100 * currentItem / copyItems.Count);
				}
			}
			catch (Exception ex)
			{
				Log.Error("Error copying pyramid files", ex);
				Exception = ex;
			}
			finally
			{
				OnFinished();
				IsRunning = false;
			}
		}

		/// <summary>
		/// Only releases the last worker created; it does not set the cancel flag, so a run in
		/// progress is not asked to stop.
		/// </summary>
		public void Dispose()
		{
			if (this.workerThread != null)
			{
				this.workerThread.Dispose();
				this.workerThread = null;
			}
		}
	}
}
