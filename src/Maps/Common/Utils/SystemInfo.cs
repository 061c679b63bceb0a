/*
 * Reads the operating system name, installed memory and configured page file maximum through WMI
 * queries and turns each into a display string. Every query is wrapped so that a WMI failure is
 * logged as a warning and the method returns its fallback: "Unknown" for strings or NaN for
 * numbers. The formatted methods show "Unknown" when the numeric one gave NaN.
 */
using System;
using System.Management;
using Maps.Common.Properties;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Get System Info for physical machine, but also works for virtualized machine
    /// </summary>
    public static class SystemInfo
    {
        public static string GetOSFriendlyName()
        {
            string result = "Unknown";
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");

                // Only the first result's Caption is used; with no results the fallback stays.
                foreach (ManagementObject os in searcher.Get())
                {
                    result = os["Caption"].ToString();
                    break;
                }
            }
            catch (Exception e)
            {
                Log.Warning("Cannot get Win32_OperatingSystem: " + e.Message);
            }

            return result;
        }

        public static string GetPhysicalMemoryFormatted()
        {
            string result = "Unknown";
            var sizeInGb = GetPhysicalMemoryGB();

            if (!double.IsNaN(sizeInGb))
            {
                // The format drops a zero decimal, so 16.0 prints as "16 GB".
                result = $"{sizeInGb:##.#} GB"; // Round results, eg virtual machine already round to a nice number.
            }

            return result;
        }

        public static double GetPhysicalMemoryGB()
        {
            double size = double.NaN;
            try
            {
                ManagementObjectSearcher moSearch = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");
                UInt64 memoryBytes = 0;
                foreach (ManagementObject moWmi in moSearch.Get())
                {
                    memoryBytes += Convert.ToUInt64(moWmi.Properties["Capacity"].Value);
                }

                // Leaving NaN when no capacity was summed lets callers tell missing data from a
                // real size.
                if (memoryBytes != 0)
                {
                    // These are integer divisions on UInt64, so the value is truncated to whole
                    // GiB before it becomes a double: 17179869184 bytes gives 16.
                    size = memoryBytes / 1024 / 1024 / 1024;
                }
            }
            catch (System.Exception ex)
            {
                Log.Warning("Cannot get Win32_PhysicalMemory: " + ex.Message);
            }

            return size;
        }

        public static string GetPagingFileSizeFormatted()
        {
            string result = "Unknown";
            var size = GetPagingFileSizeMaxGB();
            if (!double.IsNaN(size))
            {
                result = $"{size:##.#} GB";
            }
            return result;
        }

        public static double GetPagingFileSizeMaxGB()
        {
            double size = double.NaN;
            try
            {

                ManagementObjectSearcher moSearch = new ManagementObjectSearcher(@"root\CIMV2", "SELECT MaximumSize FROM Win32_PageFileSetting");

                foreach (ManagementObject moWmi in moSearch.Get())
                {
                    int maximumSize = Convert.ToInt32(moWmi["MaximumSize"]);
                    // MaximumSize is in megabytes. Entries of zero are skipped, and size stays NaN
                    // until the first positive entry, so having no such setting yields no value.
                    if (maximumSize > 0)
                    {
                        if (double.IsNaN(size))
                        {
                            size = 0;
                        }
                        // Integer division truncates each entry, so 4096 MB adds 4 and 1536 MB
                        // adds 1.
                        size += maximumSize / 1024;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Warning("Cannot get Win32_PageFileUsage: " + ex.Message);
            }

            return size;
        }
    }
}
