using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Maps.Common.Utils
{
    public class FileSystemCopyDirCommand : FileSystemCopyCommand
    {
        private readonly List<string> _createdFiles = new List<string>();
        private readonly List<string> _createdDirs = new List<string>();
        public FileSystemCopyDirCommand(string sourcePath, string destinationPath) : base(sourcePath, destinationPath)
        {
        }

        public override void Execute()
        {
            for (var i = 0; i < NumRetries; i++)
            {
                try
                {
                    // A retry after a partial copy overwrites the files that it copied.
                    CopyDirectory(SourcePath, DestinationPath, true);
                    break;
                }
                catch (Exception ex)
                {
                    if (i == NumRetries - 1)
                    {
                        throw new IOException("Error copying directory from " + SourcePath + " to " + DestinationPath, ex);
                    }
                    Thread.Sleep(RetryTimeMS);
                }
            }
        }
        public override void Cleanup()
        {

        }

        public override void Rollback()
        {
            // Deletes only the files and directories that the copy created.
            foreach (var createdFile in _createdFiles)
                if (File.Exists(createdFile)) File.Delete(createdFile);
            foreach (var createdDir in _createdDirs)
                if (Directory.Exists(createdDir)) Directory.Delete(createdDir, true);
        }


        private void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dirInfo = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dirInfo.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dirInfo.FullName);

            // Cache directories before we start copying
            var dirs = dirInfo.GetDirectories();

            // Create the destination directory
            if (!Directory.Exists(destinationDir)) _createdDirs.Add(destinationDir);
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (var file in dirInfo.GetFiles())
            {
                var targetFilePath = Path.Combine(destinationDir, file.Name);
                // Overwrites only a file that this copy created, as on a retry after a partial copy.
                if (!File.Exists(targetFilePath)) _createdFiles.Add(targetFilePath);
                file.CopyTo(targetFilePath, _createdFiles.Contains(targetFilePath));
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                foreach (var subDir in dirs)
                {
                    var newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }
    }
}
