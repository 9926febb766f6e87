/*
 * Looks up a Windows service's process ID by name through a WMI Win32_Service object.
 */
using System;
using System.Management;

namespace Common
{
    public class WinServiceController : AbstScope
    {
        /// <summary>
        /// プロセスIDの取得
        /// </summary>
        /// <param name="service_name"></param>
        /// <returns></returns> 
        public int getProcessID(string service_name)
        {
            // サービスに関連付けられているプロセスIDを取得します
            string escapedName = service_name == null ? null : service_name.Replace("\\", "\\\\").Replace("'", "\\'");
            // The escaped name sits inside single quotes in the object path key.
            ManagementObject service = new ManagementObject("Win32_service.Name='" + escapedName + "'");
            object servicePid = service.GetPropertyValue("ProcessId");
            
            // ProcessId is boxed as UInt32, so it must be unboxed as that type before the cast to
            // int.
            int pid=(int)(UInt32)servicePid;

            return pid;
        }
    }
}
