using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IConfigurationService
    {
        /// <summary>
        /// Reloads settings from stores.
        /// </summary>
        void ReloadSettings();

        /// <summary>
        /// Saves settings to stores.
        /// </summary>
        void SaveSettings();

        /// <summary>
        /// Gets the settings of the type T for current Version.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        T GetSettings<T>();

        /// <summary>
        /// Microscope software version
        /// </summary>
        Version Version { get; }

        /// <summary>
        /// Directory name containing microscope software version specific configuration, such as "7.9.270.5"
        /// </summary>
        string AppDataDir { get; }

        /// <summary>
        /// Absolute path of AppData directory containing microscope software version specific configuration, such as "C:\ProgramData\RENDARIO\AppData\7.9.0\"
        /// </summary>
        string AppDataFullPath { get; }

        /// <summary>
        /// Absolute path of AppData directory containing microscope software version specific configuration, such as "C:\ProgramData\RENDARIO\AppData\7.9.0\7.9.270.0"
        /// </summary>
        string CurrentVersionAppDataFullPath { get; }

        /// <summary>
        /// Absolute paths of older AppData directories containing microscope software version specific configurations like "C:\ProgramData\RENDARIO\AppData\7.8.0\", "C:\ProgramData\RENDARIO\AppData\" from older software versions.
        /// The list is in reverse chronological order. The one from the earlier software version comes later in the list.
        /// The reason to provide a list instead of a Version with corresponding directory path dictionary is to sort the list without implemeting the comparer.
        /// </summary>
        IEnumerable<string> LegacyAppDataPaths { get; }

        /// <summary>
        /// Dictionary of microscope software version and corresponding AppData directories containing microscope software version specific configurations like "7.8.50.10":"C:\ProgramData\RENDARIO\AppData\7.8.0\"
        /// </summary>
        IDictionary<Version, string> LegacyVersionAppDataPaths { get; }
    }
}
