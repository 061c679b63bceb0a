/*
 * Gives a test its own uniquely named folder under the temp directory, created on construction and
 * deleted recursively with its contents on Dispose.
 */
using System;
using System.IO;

namespace Maps.Common.Tests
{
    /// <summary>A fresh temporary folder, deleted with its contents on Dispose.</summary>
    public sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form keeps tests from sharing a folder.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "maps-test-" + Guid.NewGuid().ToString("N"));

        public TestFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name, string text = null)
        {
            var path = System.IO.Path.Combine(Path, name);
            // Without text only the path is returned and nothing is created. With text the parent
            // folders are created first, so names like "sub/a.txt" work.
            if (text != null)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, text);
            }
            return path;
        }

        public void Dispose()
        {
            // The check lets Dispose run after the folder has already been removed.
            if (Directory.Exists(Path))
            {
                Directory.Delete(Path, true);
            }
        }
    }
}
