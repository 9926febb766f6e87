/*
 * Identifies the hardware maker from the BIOS version string and builds a label for it. For one
 * maker the label also carries the baseboard version.
 */
using Common.license;
using System.Collections.Generic;

namespace AgentService.license
{
    internal class OEMInformations
    {
        public enum OEM
        {
            IODATA, LOGITEC,
            NONE
        };
        /** OEM製造元を判別する */
        public static OEM detectOEM()
        {
            List<Win32_BIOS.Key> keys = new List<Win32_BIOS.Key>();
            keys.Add(Win32_BIOS.Key.Version);

            Dictionary<Win32_BIOS.Key, string> infos = Win32_BIOS.select(keys);
            string ver = infos[Win32_BIOS.Key.Version];
            // Matching is a case-insensitive prefix test, so a version of "iodata 1.2" gives
            // IODATA; null or any other prefix falls through to NONE.
            if (ver != null && ver.ToUpper().StartsWith("IODATA"))
            {
                return OEM.IODATA;
            }
            else if (ver != null && ver.ToUpper().StartsWith("LGINAS"))
            {
                return OEM.LOGITEC;
            }
            else
            {
                return OEM.NONE;
            }
        }
        /** OEM製造元を表現する文字列 */
        public static string getOEMString(OEM oem)
        {
            // NONE, or any value without a case here, returns null.
            switch (oem)
            {
                case OEM.IODATA: return getOEMString_IODATA();
                case OEM.LOGITEC: return getOEMString_LOGITEC();
            }
            return null;
        }
        private static string getOEMString_IODATA()
        {
            return "IODATA";
        }
        private static string getOEMString_LOGITEC()
        {

            List<Win32_Baseboard.Key> keys = new List<Win32_Baseboard.Key>();
            keys.Add(Win32_Baseboard.Key.Version);

            Dictionary<Win32_Baseboard.Key, string> infos = Win32_Baseboard.select(keys);
            string ver = infos[Win32_Baseboard.Key.Version];
            // A baseboard version of "2.1" gives "LGINAS 2.1"; a null version yields "LGINAS "
            // because concatenating null adds nothing.
            return "LGINAS " + ver;
        }
    }
}
