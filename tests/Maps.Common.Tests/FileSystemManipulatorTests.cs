/*
 * Runs batches of file commands through FileSystemManipulator in a TestFolder and checks the files
 * left behind. One batch must run all its commands, end its progress at 100 and leave no toDelete
 * files. The other ends in a failing copy, must report an IOException and undo every earlier
 * command, and afterwards the manipulator refuses new commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Maps.Common.Utils;
using Xunit;

namespace Maps.Common.Tests
{
    public class FileSystemManipulatorTests
    {
        /// <summary>
        /// Subscribes before Run so no report is missed, then returns the arguments of Finished,
        /// waiting at most 20 seconds.
        /// </summary>
        private static FileSystemManipulatorFinishedEventArgs RunToEnd(FileSystemManipulator manipulator, List<double> progress)
        {
            FileSystemManipulatorFinishedEventArgs last = null;
            var done = new ManualResetEventSlim();
            manipulator.ProgressChanged += (s, e) => progress.Add(e.ProgressPercentage);
            manipulator.Finished += (s, e) => { last = e; done.Set(); };
            manipulator.Run();
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            return last;
        }

        [Fact]
        public void ABatchRunsEveryCommandAndCleansUp()
        {
            using (var folder = new TestFolder())
            {
                var manipulator = new FileSystemManipulator();
                manipulator.AddCommand(new FileSystemCopyFileCommand(folder.File("a.txt", "a"), folder.File("b.txt")));
                // Two GetDirectoryName calls turn src/sub/c.txt into src, so the whole src tree is
                // copied and c.txt is expected at dst/sub/c.txt.
                manipulator.AddCommand(new FileSystemCopyDirCommand(Path.GetDirectoryName(Path.GetDirectoryName(folder.File("src/sub/c.txt", "c"))), folder.File("dst")));
                // The copy to b.txt must read a.txt before this delete removes it.
                manipulator.AddCommand(new FileSystemDeleteFileCommand(folder.File("a.txt")));
                var progress = new List<double>();

                var finished = RunToEnd(manipulator, progress);

                Assert.Null(finished.Exception);
                Assert.Equal(100.0, progress[progress.Count - 1]);
                Assert.Equal("a", File.ReadAllText(folder.File("b.txt")));
                Assert.Equal("c", File.ReadAllText(folder.File("dst/sub/c.txt")));
                Assert.False(File.Exists(folder.File("a.txt")));
                // GetFiles here searches only the top folder, not its subfolders.
                Assert.Empty(Directory.GetFiles(folder.Path, "*.toDelete*"));
            }
        }

        [Fact]
        public void AFailedCommandRollsBackTheOnesBefore()
        {
            using (var folder = new TestFolder())
            {
                var manipulator = new FileSystemManipulator();
                manipulator.AddCommand(new FileSystemMoveFileCommand(folder.File("a.txt", "a"), folder.File("moved.txt")));
                manipulator.AddCommand(new FileSystemDeleteFileCommand(folder.File("x.txt", "x")));
                // dst already holds keep.txt, which must survive the rollback, while the copied
                // c.txt must not.
                manipulator.AddCommand(new FileSystemCopyDirCommand(Path.GetDirectoryName(folder.File("src/c.txt", "c")), Path.GetDirectoryName(folder.File("dst/keep.txt", "k"))));
                // missing.txt is passed without content, and the run is expected to fail at this
                // copy with an IOException.
                manipulator.AddCommand(new FileSystemCopyFileCommand(folder.File("missing.txt"), folder.File("c.txt")) { NumRetries = 2, RetryTimeMS = 1 });

                var finished = RunToEnd(manipulator, new List<double>());

                Assert.IsType<IOException>(finished.Exception);
                // An empty list means every earlier command was undone.
                Assert.Empty(finished.UnrollbackedCommands);
                Assert.True(File.Exists(folder.File("a.txt")));
                Assert.False(File.Exists(folder.File("moved.txt")));
                Assert.Equal("x", File.ReadAllText(folder.File("x.txt")));
                Assert.Equal("k", File.ReadAllText(folder.File("dst/keep.txt")));
                Assert.False(File.Exists(folder.File("dst/c.txt")));
                Assert.Throws<InvalidOperationException>(() => manipulator.AddCommand(new FileSystemDeleteFileCommand("y")));
            }
        }
    }
}
