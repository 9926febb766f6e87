/*
 * Finds the drive that holds a folder by choosing the drive whose root is the longest prefix of
 * the folder's full path, then reports that drive's free and total bytes.
 */
using System;
using System.IO;
using System.Linq;

namespace Common
{
    /// <summary>
    /// ファイルの置かれた物理ドライブの情報
    /// </summary>
    public static class PhysicalFileUtil
    {
        /// <summary>
        /// path のフォルダがあるドライブ（マウント先）の空き容量と総容量（バイト）。フォルダが無ければ InvalidOperationException
        /// </summary>
        public static void getDriveSpace(string path, ref long free, ref long total)
        {
            string full = Path.GetFullPath(path);
            if (!Directory.Exists(full)) throw new InvalidOperationException("フォルダがありません：" + path);
            // The longest root wins: with roots C:\ and C:\Mnt\, the path C:\Mnt\data uses the
            // C:\Mnt\ drive. First throws InvalidOperationException when no root matches.
            DriveInfo drive = DriveInfo.GetDrives()
                .Where(d => isUnder(full, d.RootDirectory.FullName))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .First();
            free = drive.AvailableFreeSpace;
            total = drive.TotalSize;
        }

        private static bool isUnder(string path, string root)
        {
            char sep = Path.DirectorySeparatorChar;
            StringComparison comparison = sep == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Both sides end in exactly one separator before comparing, so C:\Data2 is not taken
            // as under C:\Data, and root C:\ stays C:\ after trimming. Case is ignored where the
            // separator is a backslash.
            return (path + sep).StartsWith(root.TrimEnd(sep) + sep, comparison);
        }
    }
}
