/*
 * Reports the platform installation as present exactly when a fixed XML file exists under the
 * Program Files folder. The file's contents are never read, and the check runs again on every
 * Resolve call.
 */
using System;
using System.IO;

namespace Maps.Common.Installation
{
    public sealed class TemInstallationResolver : IConditionResolver
    {
        private const string TemPlatformXml = @"RENDARIO\Install\SWCompatibility\TEM_Platform.xml";
        
        public bool Resolve()
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            var filePath = Path.Combine(programFiles, TemPlatformXml);

            var fileExists = File.Exists(filePath);

            

            return fileExists;
        }
    }
}
