/*
 * Reads and changes Windows advanced audit policy for single subcategory GUIDs through advapi32.
 * Each public call first enables SeSecurityPrivilege on the process token. Reading prefers the
 * Group Policy audit.csv under %SYSTEMROOT% and falls back to AuditQuerySystemPolicy only when
 * that file does not exist. Writing calls AuditSetSystemPolicy and, only on success, rewrites
 * audit.csv through a temporary file so that both stores agree. Both file routines turn off WOW64
 * file system redirection while they run, so a 32-bit process reaches the real System32 folder.
 */
#region Using Directive

using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.ComponentModel;
using System.Linq;
using System.Text;

#endregion

namespace Bravolia.Audit
{
    /// <summary>
    /// 監査ポリシー管理クラス
    /// </summary>
    public class AuditPolicyManager
    {
        #region Field List

        // 監査ポリシーフィールド guidはmsdn参照
        public static readonly System.Guid
            /// <summary>オブジェクトアクセス</summary>
            Audit_ObjectAccess = new Guid("6997984A-797A-11D9-BED3-505054503030"),
            /// <summary>ファイル共有</summary>
            Audit_DetailedFile_Share = new Guid("0CCE9244-69AE-11D9-BED3-505054503030"),
            /// <summary>ログオン</summary>
            Audit_Logon_Logon = new Guid("0CCE9215-69AE-11D9-BED3-505054503030");


        #region API & CONST VALUE

        /// <summary>
        /// Matches the Win32 layout of 16 + 4 + 16 bytes, so Marshal.SizeOf gives 36, the stride
        /// that getAuditRegistory uses; AuditingInformation holds AuditEvent values.
        /// </summary>
        public struct AUDIT_POLICY_INFORMATION
        {
            public System.Guid AuditSubCategoryGuid;
            public uint AuditingInformation;
            public System.Guid AuditCategoryGuid;
        }

        public const uint TOKEN_QUERY = 0x00000008;
        public const uint TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        public const string SE_SECURITY_NAME = "SeSecurityPrivilege";
        public const uint SE_PRIVILEGE_ENABLED = 0x00000002;

        public const int ERROR_ACCESS_DENIED = 0x5;
        public const int ERROR_INVALID_PARAMETER = 0x57;

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Has room for exactly one privilege entry, which matches PrivilegeCount = 1 in
        /// EnablePrivileges.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public AuditPolicyManager.LUID Luid;
            public uint Attributes;
        }


        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("Advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool OpenProcessToken(
            System.IntPtr ProcessHandle,
            UInt32 DesiredAccess,
            out System.IntPtr TokenHandle);

        [DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out AuditPolicyManager.LUID lpLuid);

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool CloseHandle(System.IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(
            IntPtr TokenHandle,
            [MarshalAs(UnmanagedType.Bool)]bool DisableAllPrivileges,
            ref AuditPolicyManager.TOKEN_PRIVILEGES NewState,
            UInt32 BufferLengthInBytes,
            ref AuditPolicyManager.TOKEN_PRIVILEGES PreviousState,
            out UInt32 ReturnLengthInBytes);

        /// <summary>
        /// On success pAuditPolicies points to PolicyCount consecutive structs, which must be
        /// released with AuditFree.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern bool AuditQuerySystemPolicy(
            [In] System.Guid[] pSubCategoryGuids,
            [In] uint PolicyCount,
            out IntPtr pAuditPolicies);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern bool AuditSetSystemPolicy(
            [In] AuditPolicyManager.AUDIT_POLICY_INFORMATION[] pAuditPolicy,
            [In] uint PolicyCount);

        [DllImport("advapi32.dll")]
        private static extern void AuditFree(IntPtr pAuditPolicy);

        /// <summary>レジストリ、ファイルシステム リダイレクトを無効化する</summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        /// <summary>レジストリ、ファイルシステム リダイレクトを有効に戻す</summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);
        #endregion

        /// <summary>
        /// These paths are expanded once at type initialization; the temporary file sits in the
        /// same folder as audit.csv, so the final move stays on one volume.
        /// </summary>
        private static string AuditDirpath = System.Environment.ExpandEnvironmentVariables(@"%SYSTEMROOT%\System32\GroupPolicy\Machine\Microsoft\Windows NT\Audit");
        private static string tmpAuditCSVpath = Path.Combine(AuditDirpath, "vaudit.tmp");
        private static string auditCSVpath = Path.Combine(AuditDirpath, "audit.csv");

        /// <summary>
        /// BOTH equals SUCCESS | FAILURE, and NONE is a separate bit; these are the numbers that
        /// AuditingInformation and the last CSV character hold.
        /// </summary>
        [Flags]
        public enum AuditEvent : uint
        {
            /// <summary>
            /// Because UNCHANGED is 0, readAuditPolicy(guid, UNCHANGED) returns true for any stored
            /// value, since HasFlag(0) is always true.
            /// </summary>
            UNCHANGED = 0,
            SUCCESS = 1,
            FAILURE = 2,
            BOTH = 3,
            NONE = 4
        }
        #endregion


        #region AuditPolicy-Get

        /// <summary>
        /// 監査ポリシー参照(カテゴリを指定)
        /// </summary>
        /// <param name="specifiedSubCategory">取得を行う監査サブカテゴリ</param>
        /// <returns>指定のサブカテゴリの監査ポリシーインスタンス</returns>
        public AuditEvent readAuditPolicy(System.Guid specifiedSubCategory)
        {
            // Runs before the try, so a privilege failure reaches the caller as its own exception
            // and is not rewrapped below.
            EnablePrivileges();

            try
            {
                // getAuditCsvRec returns null only when audit.csv is missing; if the file exists
                // but lacks the GUID it returns 4 (NONE), and the registry is not read.
                List<uint> ret = getAuditCsvRec(new System.Guid[] { specifiedSubCategory });

                if (ret == null)
                {
                    ret = getAuditRegistory(new System.Guid[] { specifiedSubCategory });
                }

                // One GUID was requested, so the list holds exactly one value.
                return (AuditEvent)ret[0];
            }
            catch (System.UnauthorizedAccessException)
            {
                // Access denied from getAuditRegistory ends here and is rethrown with a fixed
                // message and no inner exception.
                throw new UnauthorizedAccessException("監査ポリシーにアクセスできませんでした。");
            }
            catch (System.Exception e)
            {
                // Any other failure, such as a FormatException from a non-digit last CSV character
                // or a Win32Exception from redirection, is wrapped as ArgumentException with the
                // cause kept as the inner exception.
                throw new ArgumentException("監査ポリシーの読み込みに失敗しました。", e);
            }
        }


        /// <summary>
        /// 列挙型監査ポリシーと数値を渡すことで論理積を返す。
        /// </summary>
        /// <param name="specifiedSubCategory">取得を行う監査サブカテゴリ</param>
        /// <param name="Audit_Policy">判定を行う監査ポリシーの条件</param>
        /// <returns>AuditCondに対して論理積の結果</returns>
        public bool readAuditPolicy(Guid specifiedSubCategory, AuditEvent Audit_Policy)
        {
            AuditEvent ret = readAuditPolicy(specifiedSubCategory);

            // HasFlag is true only when every bit of Audit_Policy is set: a stored BOTH (3) with
            // SUCCESS gives true, a stored SUCCESS (1) with BOTH gives false, and a stored NONE
            // (4) with SUCCESS gives false.
            return ret.HasFlag(Audit_Policy);
        }
        #endregion


        #region AuditPolicy - Regist
        /// <summary>
        /// 監査ポリシー適用処理
        /// </summary>
        /// <param name="sepecifiedAuditPolicyInfo">指定のサブカテゴリ監査ポリシーに更新するインスタンス</param>
        public void ModificationAuditPolicy(AuditPolicyManager.AUDIT_POLICY_INFORMATION sepecifiedAuditPolicyInfo)
        {
            EnablePrivileges();

            // Wrapped in a one-element array because both the API and updateAuditCSV take arrays.
            AUDIT_POLICY_INFORMATION[] registAuditPolicyInfo = new AUDIT_POLICY_INFORMATION[] { sepecifiedAuditPolicyInfo };
            uint PolicyCount = (uint)registAuditPolicyInfo.Length;

            bool ret = AuditSetSystemPolicy(registAuditPolicyInfo, PolicyCount);

            if (ret)
            {
                // audit.csv changes only after the live policy has changed, so an exception from
                // the file update leaves the new live policy in place.
                updateAuditCSV(registAuditPolicyInfo);
            }
            else
            {
                // GetLastWin32Error is meaningful here because the import sets SetLastError =
                // true.
                int errorCode = Marshal.GetLastWin32Error();

                if (errorCode == ERROR_ACCESS_DENIED)   // アクセス拒否した場合は例外を投げる
                {
                    throw new System.Exception("監査ポリシーの変更に失敗しました(アクセス拒否)");
                }
                else if (errorCode == ERROR_INVALID_PARAMETER)   // パラメータが不正要求などは今は例外
                {
                    throw new System.ArgumentException("監査ポリシーの変更に失敗しました(無効な引数)");
                }
                else if (errorCode != 0 || !ret)
                {
                    // ret is false in this branch, so it throws for every other code, including 0.
                    throw new System.Exception(String.Format("監査ポリシーの変更に失敗しました(予期しないエラー) errorCode:{0}", errorCode));
                }
            }
        }

        #endregion

        #region PrivatePackage
        /// <summary>
        /// 'セキュリティ特権'を有効に変更
        /// </summary>
        /// <exception cref="Exception"></exception>
        private void EnablePrivileges()
        {
            // プロセス認証トークンの取得
            System.IntPtr TokenHandle;
            // Both query and adjust rights are needed for AdjustTokenPrivileges; if the open fails
            // there is no handle to close.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY | TOKEN_ADJUST_PRIVILEGES, out TokenHandle))
                throw new System.Exception("アクセストークンのオープンに失敗しました");

            // システム特権名'SeSecurityPrivilege'のLUIDの取得
            AuditPolicyManager.LUID Luid;
            // A null system name looks the privilege up on the local machine.
            if (!LookupPrivilegeValue(null, SE_SECURITY_NAME, out Luid))
            {
                CloseHandle(TokenHandle);
                throw new System.Exception("LUIDの取得に失敗しました");
            }

            // 特権名'SeSecurityPrivilege'の存在
            AuditPolicyManager.TOKEN_PRIVILEGES PreviousState = new AuditPolicyManager.TOKEN_PRIVILEGES();
            UInt32 ReturnLength;
            AuditPolicyManager.TOKEN_PRIVILEGES NewState = new AuditPolicyManager.TOKEN_PRIVILEGES();
            NewState.PrivilegeCount = 1;
            NewState.Luid = Luid;
            NewState.Attributes = SE_PRIVILEGE_ENABLED;
            // DisableAllPrivileges is false, so only the single entry in NewState changes;
            // PreviousState receives the prior setting.
            bool ret = AdjustTokenPrivileges(
                TokenHandle,
                false,
                ref NewState,
                (uint)Marshal.SizeOf(NewState),
                ref PreviousState,
                out ReturnLength);

            // The handle is closed before ret is checked, so it is released whether or not the
            // adjustment succeeded.
            CloseHandle(TokenHandle);
            if (!ret)
                throw new System.Exception("セキュリティ特権の有効化に失敗しました");
        }

        /// <summary>
        /// CSVファイルの監査ポリシー更新
        /// </summary>
        /// <param name="registAuditPolicyInfo"></param>
        private void updateAuditCSV(AuditPolicyManager.AUDIT_POLICY_INFORMATION[] registAuditPolicyInfo)
        {
            IntPtr hOldValue = IntPtr.Zero;

            if (!Wow64DisableWow64FsRedirection(ref hOldValue))
            {
                int errorCode = Marshal.GetLastWin32Error();
                if (errorCode != 1)  // 1:not WOW64
                {
                    throw new Win32Exception(errorCode, "リダイレクト停止に失敗");
                }
            }

            try
            {
                // Does nothing when the folder exists; the OpenOrCreate below creates an empty
                // audit.csv when the file is missing.
                Directory.CreateDirectory(AuditDirpath);

                // Working list: entries that match an existing line are removed, and the entries
                // left over are appended as new lines.
                List<AuditPolicyManager.AUDIT_POLICY_INFORMATION> copy_registAuditPolicyInfo = registAuditPolicyInfo.ToList();
                List<string> alm = new List<string>();
                using (StreamReader sr = new StreamReader(new FileStream(auditCSVpath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read, 10240), Encoding.UTF8))
                {
                    string line = null;
                    while ((line = sr.ReadLine()) != null)
                    {
                        foreach (AuditPolicyManager.AUDIT_POLICY_INFORMATION reg in registAuditPolicyInfo)
                        {
                            // Case-sensitive match against the lowercase text that Guid.ToString
                            // produces; the first matching entry wins for this line.
                            if (line.IndexOf(reg.AuditSubCategoryGuid.ToString()) >= 0)
                            {
                                // Only the last character is replaced: a line ending ",1" updated
                                // with value 3 becomes ",3". Values 1 to 4 are single digits, so
                                // this fits.
                                string _line = line.Remove(line.Length - 1);
                                line = _line + reg.AuditingInformation.ToString();
                                // List.Remove uses struct value equality and removes the first
                                // entry equal to reg.
                                copy_registAuditPolicyInfo.Remove(reg);
                                break;
                            }
                        }
                        alm.Add(line);
                    }
                }
                if (alm.Count == 0)
                {
                    // An empty or newly created file gets a seven-field line of empty values
                    // first, ahead of the appended rows.
                    alm.Add(",,,,,,");
                }

                foreach (AuditPolicyManager.AUDIT_POLICY_INFORMATION info in copy_registAuditPolicyInfo)
                {
                    // The LocalSystem SID S-1-5-18, a subcategory GUID and value 1 give a row
                    // whose fields are empty, S-1-5-18, the fixed label, the braced GUID, two
                    // empties and 1, so its last character is the value that getAuditCsvRec reads.
                    alm.Add(String.Format(auditCSVformat, new SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                        info.AuditSubCategoryGuid.ToString(), info.AuditingInformation));
                }

                // All content goes to the temporary file first, so audit.csv is replaced only
                // after every line has been written.
                using (StreamWriter sw = new StreamWriter(new FileStream(tmpAuditCSVpath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 10240), Encoding.UTF8))
                {
                    foreach (string line in alm)
                    {
                        sw.WriteLine(line);
                    }
                    sw.Flush();
                }

                FileInfo oldfile = new FileInfo(auditCSVpath);
                FileInfo newfile = new FileInfo(tmpAuditCSVpath);

                // The old file is deleted first because FileInfo.MoveTo throws when the
                // destination already exists.
                oldfile.Delete();
                newfile.MoveTo(oldfile.FullName);
            }
            finally
            {
                if (hOldValue != IntPtr.Zero)
                {
                    Wow64RevertWow64FsRedirection(hOldValue);
                }
            }
        }

        /// <summary>
        /// CSVからの監査ポリシー取得、画面から監査ポリシーを変更(CSVに反映されていない)した場合を考慮して、csvから参照するようにする
        /// </summary>
        /// <param name="specifiedSubCategories"></param>
        /// <returns></returns>
        private List<uint> getAuditCsvRec(System.Guid[] specifiedSubCategories)
        {
            IntPtr hOldValue = IntPtr.Zero;

            if (!Wow64DisableWow64FsRedirection(ref hOldValue))
            {
                int errorCode = Marshal.GetLastWin32Error();
                if (errorCode != 1)  // 1:not WOW64
                {
                    throw new Win32Exception(errorCode, "リダイレクト停止に失敗");
                }
            }

            List<string> policylines = new List<string>();
            try
            {
                FileInfo info = new FileInfo(auditCSVpath);
                // Null, not an empty list, is what makes readAuditPolicy fall back to the
                // registry.
                if (!info.Exists) return null;

                using (StreamReader sr = new StreamReader(new FileStream(auditCSVpath, FileMode.Open, FileAccess.Read, FileShare.Read, 10240), Encoding.UTF8))
                {
                    string line = null;
                    while ((line = sr.ReadLine()) != null)
                    {
                        policylines.Add(line);
                    }
                }
            }
            finally
            {
                // Redirection is restored before parsing, since only the file read needs it.
                if (hOldValue != IntPtr.Zero)
                {
                    Wow64RevertWow64FsRedirection(hOldValue);
                }
            }

            // Holds one value per requested GUID, in request order.
            List<uint> ret = new List<uint>();
            foreach (var category in specifiedSubCategories)
            {
                uint setting_value = 4;   // デフォルト4:未設定
                foreach (string line in policylines)
                {
                    // Uses the first line that contains the GUID text, matched case-sensitively
                    // against the lowercase form.
                    if (line.IndexOf(category.ToString()) >= 0)
                    {
                        // The last character is the setting, so a line ending ",3" yields 3
                        // (BOTH); a non-digit last character makes uint.Parse throw
                        // FormatException.
                        string _vline = line.Substring(line.Length - 1, 1);
                        setting_value = uint.Parse(_vline);
                        break;
                    }
                }
                ret.Add(setting_value);
            }

            return ret;
        }

        /// <summary>
        /// レジストリから指定サブカテゴリの監査ポリシーを取得する
        /// </summary>
        /// <param name="SubCategories"></param>
        /// <returns></returns>
        private List<uint> getAuditRegistory(System.Guid[] SubCategories)
        {
            //  監査ポリシー取得
            uint PolicyCount = (uint)SubCategories.Length;
            IntPtr pAuditPolicy = new IntPtr();

            bool ret = AuditQuerySystemPolicy(SubCategories, PolicyCount, out pAuditPolicy);

            if (ret == false)
            {
                int errorCode = Marshal.GetLastWin32Error();
                if (errorCode == ERROR_ACCESS_DENIED)   // アクセス拒否した場合は例外を投げる
                {
                    // Raised as UnauthorizedAccessException so that the first catch in
                    // readAuditPolicy handles it.
                    throw new UnauthorizedAccessException("監査ポリシーにアクセスできませんでした。");
                }
                else if (errorCode == ERROR_INVALID_PARAMETER)   // パラメータが不正要求などは今は例外
                {
                    throw new ArgumentException("監査ポリシーの読み込みに失敗しました。");
                }
                else if (errorCode != 0)
                {
                    throw new Exception(String.Format("監査ポリシーの読み込みに失敗しました。errorCode:{0}", errorCode));
                }
            }

            List<uint> retEvents = new List<uint>();
            // 監査ポリシーのカテゴリ数だけ反復する
            for (uint i = 0; i < PolicyCount; i++)
            {
                AuditPolicyManager.AUDIT_POLICY_INFORMATION CurPolicy = new AuditPolicyManager.AUDIT_POLICY_INFORMATION();
                // Element i starts i * 36 bytes into the buffer, so with two GUIDs the second
                // struct begins at offset 36.
                CurPolicy = (AuditPolicyManager.AUDIT_POLICY_INFORMATION)Marshal.PtrToStructure(
                                new System.IntPtr(pAuditPolicy.ToInt64() + i * Marshal.SizeOf(CurPolicy)),
                                CurPolicy.GetType());
                retEvents.Add((uint)CurPolicy.AuditingInformation);
            }
            // Releases the API-owned buffer only after every element has been copied out.
            AuditFree(pAuditPolicy);

            return retEvents;
        }

        /// <summary>
        /// Seven comma-separated fields; the tripled braces print literal braces around the GUID,
        /// and the value comes last so that its final character can be read or replaced.
        /// </summary>
        private const string auditCSVformat = ",{0},VVAULT AUDIT追加項目,{{{1}}},,,{2}";
        #endregion
    }


}
