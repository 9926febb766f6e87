/*
 * Reads chosen properties, such as IdentifyingNumber or UUID, of the first
 * Win32_ComputerSystemProduct instance from WMI into a dictionary keyed by the enum.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Common.license
{
    public class Win32_ComputerSystemProduct
    {
        public enum Key
        {
            Caption,
            Description,
            IdentifyingNumber,
            Name,
            SKUNumber,
            UUID,
            Vendor,
            Version,
        }

        /// <summary>
        /// An empty result means WMI reported no instance; a null property or a repeated key throws
        /// instead of being skipped.
        /// </summary>
        public static Dictionary<Key, string> select(List<Key> keys)
        {
            var dic = new Dictionary<Key, string>();

            using (ManagementObjectSearcher mo = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct "))
            {
                using (ManagementObjectCollection managementObjectCollection = mo.Get())
                {
                    foreach (ManagementObject obj in managementObjectCollection)
                    {
                        foreach (var key in keys)
                        {
                            dic.Add(key, obj[key.ToString()].ToString());
                        }
                        break;
                    }
                }
            }

            return dic;
        }
    }
}
