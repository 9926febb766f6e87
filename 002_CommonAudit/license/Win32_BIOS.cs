/*
 * Reads chosen properties of the first Win32_BIOS instance from WMI into a dictionary keyed by
 * this class's enum.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Common.license
{
    public class Win32_BIOS
    {
        /// <summary>
        /// Each member name is used verbatim as the WMI property to read, so a name must match a
        /// Win32_BIOS property.
        /// </summary>
        public enum Key
        {
            BiosCharacteristics,
            BIOSVersion,
            BuildNumber,
            Caption,
            CodeSet,
            CurrentLanguage,
            Description,
            IdentificationCode,
            InstallableLanguages,
            InstallDate,
            LanguageEdition,
            ListOfLanguages,
            Manufacturer,
            Name,
            OtherTargetOS,
            PrimaryBIOS,
            ReleaseDate,
            SerialNumber,
            SMBIOSBIOSVersion,
            SMBIOSMajorVersion,
            SMBIOSMinorVersion,
            SMBIOSPresent,
            SoftwareElementID,
            SoftwareElementState,
            Status,
            TargetOperatingSystem,
            Version,
        }

        /// <summary>
        /// Returns an empty dictionary when WMI reports no instance. Each value is the property's
        /// ToString, so an array-valued property yields its type name and a null value throws
        /// NullReferenceException. Listing a key twice makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public static Dictionary<Key, string> select(List<Key> keys)
        {
            var dic = new Dictionary<Key, string>();

            using (ManagementObjectSearcher mo = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS "))
            {
                using (ManagementObjectCollection managementObjectCollection = mo.Get())
                {
                    foreach (ManagementObject obj in managementObjectCollection)
                    {
                        foreach (var key in keys)
                        {
                            dic.Add(key, obj[key.ToString()].ToString());
                        }
                        // Only the first instance is read, even when there are several.
                        break;
                    }
                }
            }

            return dic;
        }
    }
}
