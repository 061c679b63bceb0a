/*
 * Builds a temporary file path from a random GUID and the given extension, without creating the
 * file.
 */
using System;
using System.IO;

namespace Maps.Common.Utils
{
    public static class PathHelper
    {
        public static string GetTempFileName(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Path.ChangeExtension(Guid.NewGuid().ToString(), extension));
        }
    }
}
