/*
 * Converts a DesiredAccess value into FileSystemRights. It keeps only the bits inside the 0x1F01FF
 * mask, then ORs in the file rights mask for each generic access flag that is set.
 */
using System;
using System.Security.AccessControl;

namespace Common
{
    public static class DesiredAccessExt
    {
        /// <summary>
        /// DesiredAccess型変数を、FileSystemRights型の変数に変換する。
        /// </summary>
        /// <param name="da"></param>
        /// <returns></returns>
        public static FileSystemRights ToFileSystemRights(this DesiredAccess da)
        {
                uint rights = (uint)da;

                // DesiredAccessの定義でフィルタリングしているのは、他のビットが立っているとFileSystemRightsへの変換がこける為。
                rights &= 0x1F01FF;
                if ((da & DesiredAccess.GENERIC_ALL) == DesiredAccess.GENERIC_ALL) rights |= 0x1F01FF;         // FILE_GENERIC_ALLは、DesiredAccessに該当する名称が無い為独自に設定
                if ((da & DesiredAccess.GENERIC_READ) == DesiredAccess.GENERIC_READ) rights |= 0x120089;         // FILE_GENERIC_READ
                if ((da & DesiredAccess.GENERIC_WRITE) == DesiredAccess.GENERIC_WRITE) rights |= 0x120116;         // FILE_GENERIC_WRITE
                if ((da & DesiredAccess.GENERIC_EXECUTE) == DesiredAccess.GENERIC_EXECUTE) rights |= 0x1200A0;     // FILE_GENERIC_EXECUTE

                // Enum.ToObject builds the enum from the raw uint even when the bits match no
                // single named member; for example, GENERIC_READ plus GENERIC_WRITE gives 0x120089
                // | 0x120116 = 0x12019F.
                return (FileSystemRights)Enum.ToObject(typeof(FileSystemRights), rights);
        }
    }
}
