/*
 * Checks the directory copier and deleter, a background copier with start, progress and finish
 * events, and a progress-reporting stream. The copy tests build the same small source tree in a
 * TestFolder, run the job, and read the copies back by relative path. Success is judged by the
 * last reported progress, which must reach 100; cancellation is judged by the exception it raises.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Maps.Common.Utils;
using Maps.Common.Various;
using Xunit;

namespace Maps.Common.Tests
{
    public class DirectoryJobsTests
    {
        /// <summary>
        /// Puts files at three depths plus a Thumbs.db at the top, so copies are checked at every
        /// depth and the exclusion has a file to leave out.
        /// </summary>
        private static string MakeTree(TestFolder folder)
        {
            folder.File("src/Thumbs.db", "skip");
            folder.File("src/a.txt", "a");
            folder.File("src/sub/b.txt", "b");
            folder.File("src/sub/deeper/c.txt", "c");
            return Path.Combine(folder.Path, "src");
        }

        [Fact]
        public void TheFactorysCopierCopiesATreeLeavingOutExcludedNamesAndItsDeleterRemovesIt()
        {
            using (var folder = new TestFolder())
            {
                var source = MakeTree(folder);
                var destination = Path.Combine(folder.Path, "dst");
                var factory = new DirectoryActionFactory();
                // The excluded name differs from the file's only in case, so names are expected to
                // match ignoring case.
                var copier = factory.CreateDirectoryCopier(source, destination, CancellationToken.None, new List<string> { "thumbs.DB" });
                var progress = new List<double>();
                copier.ProgressChanged += (s, p) => progress.Add(p);

                // Start is expected to finish the whole copy before returning, as the files are
                // read right after it.
                copier.Start();

                Assert.Equal("c", File.ReadAllText(Path.Combine(destination, "sub", "deeper", "c.txt")));
                Assert.Equal("a", File.ReadAllText(Path.Combine(destination, "a.txt")));
                Assert.False(File.Exists(Path.Combine(destination, "Thumbs.db")));
                Assert.Equal(100, progress[progress.Count - 1]);
                Assert.Equal(100, copier.Progress);

                var deleter = factory.CreateDirectoryDeleter(destination, CancellationToken.None);
                deleter.Start();
                Assert.False(Directory.Exists(destination));
                Assert.Equal(100, deleter.Progress);

                // A source given with a trailing separator copies to the same places.
                factory.CreateDirectoryCopier(source + Path.DirectorySeparatorChar, destination, CancellationToken.None, new List<string>()).Start();
                // The destination was deleted above, so this copy recreates it; c.txt landing at
                // the same relative path shows the trailing separator does not shift the relative
                // paths.
                Assert.Equal("c", File.ReadAllText(Path.Combine(destination, "sub", "deeper", "c.txt")));
            }
        }

        [Fact]
        public void ACancelledCopyStopsWithOperationCanceled()
        {
            using (var folder = new TestFolder())
            {
                var source = MakeTree(folder);
                var cancelled = new CancellationTokenSource();
                cancelled.Cancel();
                // Qualified because both imported namespaces hold a DirectoryCopier.
                var copier = new Utils.DirectoryCopier(source, Path.Combine(folder.Path, "dst"), cancelled.Token);

                Assert.Throws<OperationCanceledException>(() => copier.Start());
                Assert.False(File.Exists(Path.Combine(folder.Path, "dst", "a.txt")));
            }
        }

        [Fact]
        public void VariousDirectoryCopierCopiesTheTreeAndReportsItsEnd()
        {
            using (var folder = new TestFolder())
            {
                var copier = new Various.DirectoryCopier { SrcPath = MakeTree(folder), DestPath = Path.Combine(folder.Path, "dst") };
                var done = new ManualResetEventSlim();
                // A non-null placeholder, so Assert.Null passes only if Finished really ran and
                // set it.
                Exception error = new Exception("not finished");
                int lastProgress = 0;
                copier.ProgressChanged += (s, e) => lastProgress = e.ProgressPercentage;
                copier.Finished += (s, e) => { error = e.Exception; done.Set(); };

                copier.RunInBackground();

                Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
                Assert.Null(error);
                Assert.Equal(100, lastProgress);
                Assert.Equal("b", File.ReadAllText(Path.Combine(folder.Path, "dst", "sub", "b.txt")));

                // Finished fires before IsRunning is cleared, so the second run waits for that.
                Assert.True(SpinWait.SpinUntil(() => !copier.IsRunning, TimeSpan.FromSeconds(5)));
                // Added only now, so the first run was not cancelled; this run is cancelled at its
                // start and records a "Cancelled by user" exception.
                copier.Started += (s, e) => e.CancelHandler(this, EventArgs.Empty);
                copier.DestPath = Path.Combine(folder.Path, "dst2");
                copier.Run();
                Assert.Equal("Cancelled by user", copier.Exception.Message);
            }
        }

        [Fact]
        public void AProgressStreamReportsUpTo100AndStopsAfterCancel()
        {
            // 1000 bytes read 300 at a time give reads of 300, 300, 300 and 100, that is 30, 60,
            // 90 and 100 percent.
            var stream = new ProgressStream(new MemoryStream(new byte[1000]));
            var reported = new List<int>();
            stream.ProgressChanged += (s, e) => reported.Add(e.ProgressPercentage);
            var buffer = new byte[300];

            // The final Read returns 0 and is expected to report nothing, as only four values are
            // checked.
            while (stream.Read(buffer, 0, buffer.Length) > 0) { }

            Assert.Equal(new[] { 30, 60, 90, 100 }, reported);
            stream.Position = 0;
            stream.Cancel();
            // The Read must throw although Position was set back to the start; Assert.Throws needs
            // exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => stream.Read(buffer, 0, 10));
        }
    }
}
