/*
 * Turns NTFS compression on or off for a file or directory, optionally for every entry below a
 * directory. The public Compress and CompressAsync map a bool to a compression format and call the
 * option-aware private Compress. That method builds a list of wrappers, keeps only entries whose
 * current compressed flag differs from the target, and passes each to the single-path Compress.
 * The single-path Compress opens the path through CreateFileA with backup semantics and issues
 * FSCTL_SET_COMPRESSION through DeviceIoControl. Results are ANDed, so one failure makes the whole
 * call return false while the remaining entries are still processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bravolia.Audit.Compression
{
    /// <summary>ファイル等の圧縮機能 for C#</summary>
    public sealed class FileSystemCompression
    {
        /// <summary>
        /// Factory used by callers and for wrapping each enumerated child path; the path is stored
        /// as given and need not exist.
        /// </summary>
        public static FileSystemCompression Create(string path){ return new FileSystemCompression(path);}
        private FileSystemCompression (string path){ Path = path; }

        /// <summary>ファイル等のパス</summary>
        public string Path
        { get;  private set; }
        /// <summary>ファイル等の存在チェック</summary>
        public bool Exists { get { return System.IO.File.Exists (this.Path) || System.IO.Directory.Exists (this.Path); } }
        /// <summary>ディレクトリ属性確認</summary>
        public bool HasDirectoryFlag
        {
            // Any failure reading attributes, such as a missing path or denied access, yields
            // false, so such a path is treated as not a directory.
            get
            {
                try {
                    return System.IO.File.GetAttributes(this.Path).HasFlag(System.IO.FileAttributes.Directory);
                }
                catch(Exception){
                    return false;
                }
            }
        }
        /// <summary>圧縮状態</summary>
        public bool Compressed {
            // Reads the live attribute on every access; an error counts as uncompressed, so an
            // unreadable entry is selected when compressing but skipped when decompressing.
            get{
                try{
                    return System.IO.File.GetAttributes (this.Path).HasFlag (System.IO.FileAttributes.Compressed);
                }catch(Exception){
                    return false;
                }
            }
        }

        #region Native

        /// <summary>
        /// P/Invoke declarations for the Win32 calls and the constants passed to them.
        /// </summary>
        private   static class NativeMethods
        {
            /// <summary>
            /// ANSI variant: the path is marshalled as an LPStr, and the access, share, mode and
            /// flag arguments go as unsigned 32-bit integers; SetLastError keeps the Win32 error
            /// code for Marshal.GetLastWin32Error.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError = true,CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileA([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string filename,
                                                                                        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] System.IO.FileAccess access,
                                                                                        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] System.IO.FileShare share,
                                                                                        System.IntPtr securityAttributes,
                                                                                        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] System.IO.FileMode creationDisposition,
                                                                                        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] FileAttributes flagsAndAttributes,
                                                                                        System.IntPtr templateFile );
            /// <summary>
            /// Returns nonzero on success; the input buffer is the CompressionFormat value passed
            /// by reference, and no output buffer is used.
            /// </summary>
            [System.Runtime.InteropServices.DllImport ("kernel32.dll", SetLastError = true)]
            public static extern int DeviceIoControl ( Microsoft.Win32.SafeHandles.SafeFileHandle hDevice,
                                                       int dwIoControlCode, ref CompressionFormat lpInBuffer,
                                                       int nInBufferSize, System.IntPtr lpOutBuffer, int nOutBufferSize,
                                                       ref int lpBytesReturned, System.IntPtr lpOverlapped   );

            /// <summary>
            /// Win32 attribute and flag bits for the flags argument of CreateFileA; only
            /// BackupSemantics is passed, which lets CreateFileA open a directory as well as a
            /// file.
            /// </summary>
            [Flags]
            public   enum FileAttributes : uint
            {
                Readonly             = 0x00000001,    Hidden               = 0x00000002
                ,System              = 0x00000004,    Directory            = 0x00000010
                ,Archive             = 0x00000020,    Device               = 0x00000040
                ,Normal              = 0x00000080,    Temporary            = 0x00000100
                ,SparseFile          = 0x00000200,    ReparsePoint         = 0x00000400
                ,Compressed          = 0x00000800,    Offline              = 0x00001000
                ,NotContentIndexed   = 0x00002000,    Encrypted            = 0x00004000
                ,Write_Through       = 0x80000000,    Overlapped           = 0x40000000
                ,NoBuffering         = 0x20000000,    RandomAccess         = 0x10000000
                ,SequentialScan      = 0x08000000,    DeleteOnClose        = 0x04000000
                ,BackupSemantics     = 0x02000000,    PosixSemantics       = 0x01000000
                ,OpenReparsePoint    = 0x00200000,    OpenNoRecall         = 0x00100000
                ,FirstPipeInstance   = 0x00080000
            }
            /// <summary>
            /// Control code sent with a CompressionFormat value to set the compression state of the
            /// opened file or directory.
            /// </summary>
            public const int FSCTL_SET_COMPRESSION      = 0x0009C040;
            /// <summary>
            /// The public methods choose only None, which removes compression, or Default, which
            /// applies the file system's default format.
            /// </summary>
            public enum     CompressionFormat           { None = 0, Default = 1, LZNT1 = 2 }
            public const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
        }
        #endregion
        #region Private Method

        /// <summary>指定したパスに圧縮データ属性を変更する</summary>
        /// <param name="compression">圧縮状態</param>
        /// <returns></returns>
        private bool Compress (NativeMethods.CompressionFormat compression)
        {
            if(!this.Exists){ return true; }    //  対象がなければ、true。
            int nResBytes = 0;
            // Opens an existing path for read-write with shared read-write access; the using block
            // closes the handle whether or not the control call succeeds.
            using ( var hTarget = NativeMethods.CreateFileA (this.Path , System.IO.FileAccess.ReadWrite,  System.IO.FileShare.ReadWrite, System.IntPtr.Zero, System.IO.FileMode.Open, NativeMethods.FileAttributes.BackupSemantics, System.IntPtr.Zero)){
                // An invalid handle means the open failed, which is reported as false without
                // throwing.
                if(hTarget.IsInvalid){  return false; }
                else
                {
                    // The input size 4 is the size of the int-backed CompressionFormat; any
                    // nonzero return counts as success.
                    return NativeMethods.DeviceIoControl ( hTarget , NativeMethods.FSCTL_SET_COMPRESSION , ref compression , 4 , System.IntPtr.Zero , 0 , ref nResBytes , System.IntPtr.Zero ) != 0;
                }
            }
        }

        /// <summary>指定したパスに圧縮データ属性を変更する</summary>
        /// <param name="option">圧縮制御</param>
        /// <param name="compression">圧縮状態</param>
        /// <param name="token">キャンセル</param>
        /// <returns>成功したか</returns>
        private bool Compress(CompressOption option, NativeMethods.CompressionFormat compression, CancellationToken token = new CancellationToken())
        {
            // The target itself is always first in the list, so TargetOnly, or a path that is not
            // a directory, processes only this path.
            var q = new List<FileSystemCompression>(){ this };

            // Expansion is recursive and includes both files and subdirectories; AddRange consumes
            // the whole enumeration first, so an enumeration error throws before any entry is
            // changed.
            if(this.HasDirectoryFlag && option == CompressOption.All){
                q.AddRange(System.IO.Directory.EnumerateFileSystemEntries(this.Path,"*",System.IO.SearchOption.AllDirectories).Select((path) => Create(path)));
            }

            // Starts true, so a filtered set that is empty because every entry is already in the
            // target state reports success.
            var result = true;

            // Example: with Default the filter keeps entries whose Compressed is false; with None
            // it keeps entries whose Compressed is true.
            foreach (var entry in q.Where((entry) => entry.Compressed == (compression == FileSystemCompression.NativeMethods.CompressionFormat.None)))
            {
                // Checked before each entry, so cancellation stops between entries and leaves
                // earlier ones changed; the OperationCanceledException propagates to the caller.
                token.ThrowIfCancellationRequested();//event of Cancel exit.
                // The non-short-circuit AND still processes the remaining entries after a failure
                // but remembers the failure.
                result &= entry.Compress (compression);
            }
            return result;
        }
        #endregion
        #region  Public Method
        /// <summary>
        /// Synchronous form with a token that never cancels; true applies Default compression, and
        /// false removes compression.
        /// </summary>
        public bool Compress (bool compressed, CompressOption option = CompressOption.TargetOnly) { return this.Compress (option , compressed ? NativeMethods.CompressionFormat.Default : NativeMethods.CompressionFormat.None , new System.Threading.CancellationToken () ); }
        /// <summary>
        /// Runs the same work on a thread-pool thread; the token is observed only between entries,
        /// and a cancellation appears as OperationCanceledException when the task is awaited.
        /// </summary>
        public Task<bool> CompressAsync(bool compressed, CompressOption option = CompressOption.TargetOnly, CancellationToken token = new CancellationToken()){
           return  Task.Run(()=> {return this.Compress (option , compressed ? NativeMethods.CompressionFormat.Default : NativeMethods.CompressionFormat.None , token); });
        }
        #endregion
    }
}
