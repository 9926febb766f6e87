using System;
using System.Collections.Generic;
using System.Management;

namespace Common.license
{
    /// <summary>
    /// Reads chosen properties of the first Win32_OperatingSystem instance from WMI into a
    /// dictionary keyed by this class's enum, with every value returned as a string.
    /// </summary>
    public class Win32_OperatingSystem
    {
        /// <summary>
        /// Each member name is used verbatim as the WMI property to read, so a name must match a
        /// Win32_OperatingSystem property.
        /// </summary>
        public enum Key
        {
            BootDevice,
            BuildNumber,
            BuildType,
            Caption,
            CodeSet,
            CountryCode,
            CreationClassName,
            CSCreationClassName,
            CSDVersion,
            CSName,
            CurrentTimeZone,
            Debug,
            Description,
            Distributed,
            ForegroundApplicationBoost,
            FreePhysicalMemory,
            FreeSpaceInPagingFiles,
            FreeVirtualMemory,
            InstallDate,
            LastBootUpTime,
            LocalDateTime,
            Locale,
            Manufacturer,
            MaxNumberOfProcesses,
            MaxProcessMemorySize,
            Name,
            NumberOfLicensedUsers,
            NumberOfProcesses,
            NumberOfUsers,
            Organization,
            OSLanguage,
            OSProductSuite,
            OSType,
            OtherTypeDescription,
            PlusProductID,
            PlusVersionNumber,
            Primary,
            RegisteredUser,
            SerialNumber,
            ServicePackMajorVersion,
            ServicePackMinorVersion,
            SizeStoredInPagingFiles,
            Status,
            SystemDevice,
            SystemDirectory,
            TotalSwapSpaceSize,
            TotalVirtualMemorySize,
            TotalVisibleMemorySize,
            Version,
            WindowsDirectory,
        }

        /// <summary>
        /// Queries WMI afresh on each call, so changing values such as FreePhysicalMemory reflect
        /// the moment of the call. Returns an empty dictionary when no instance is found. A null
        /// property throws NullReferenceException, an array property gives its type name, and a
        /// repeated key makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public static Dictionary<Key, string> select(List<Key> keys)
        {
            var dic = new Dictionary<Key, string>();

            using (ManagementObjectSearcher mo = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem "))
            {
                using (ManagementObjectCollection managementObjectCollection = mo.Get())
                {
                    foreach (ManagementObject obj in managementObjectCollection)
                    {
                        foreach (var key in keys)
                        {
                            dic.Add(key, obj[key.ToString()].ToString());
                        }
                        // Only the first operating system instance is read.
                        break;
                    }
                }
            }

            return dic;
        }
    }
}
