/*
 * Reads chosen properties of the first Win32_BaseBoard instance from WMI into a dictionary keyed
 * by this class's enum.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Common.license
{
    public class Win32_Baseboard
    {
        /// <summary>
        /// Member names are passed verbatim as WMI property names when reading.
        /// </summary>
        public enum Key
        {
            BiosCharacteristics,
            Caption,
            ConfigOptions,
            CreationClassName,
            Depth,
            Description,
            Height,
            HostingBoard,
            HotSwappable,
            InstallDate,
            Manufacturer,
            Model,
            Name,
            OtherIdentifyingInfo,
            PartNumber,
            PoweredOn,
            Product,
            Removable,
            Replaceable,
            RequirementsDescription,
            RequiresDaughterBoard,
            SerialNumber,
            SKU,
            SlotLayout,
            SpecialRequirements,
            Status,
            Tag,
            Version,
            Weight,
            Width,
        }

        /// <summary>
        /// Returns an empty dictionary when WMI reports no instance. Values come from ToString, so
        /// a null property throws NullReferenceException and an array property gives its type name.
        /// A duplicate key in keys makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public static Dictionary<Key, string> select(List<Key> keys)
        {
            var dic = new Dictionary<Key, string>();

            using (ManagementObjectSearcher mo = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard "))
            {
                using (ManagementObjectCollection managementObjectCollection = mo.Get())
                {
                    foreach (ManagementObject obj in managementObjectCollection)
                    {
                        foreach (var key in keys)
                        {
                            dic.Add(key, obj[key.ToString()].ToString());
                        }
                        // Reads only the first board instance.
                        break;
                    }
                }
            }

            return dic;
        }
    }
}
