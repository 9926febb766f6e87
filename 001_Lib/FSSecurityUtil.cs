/*
 * Builds, converts and checks Windows file-system security descriptors, and opens or closes
 * connections to network shares through the mpr.dll WNet functions. Descriptors move between
 * methods as binary arrays. Most methods load one into a DirectorySecurity or FileSecurity and
 * read its access and audit rules as SecurityIdentifier-based rules. Several of them then rebuild
 * the ACEs with convAceFlag into RawAcl lists and serialize a CommonSecurityDescriptor or
 * RawSecurityDescriptor back to bytes. createSecurityFromParent filters parent rules through
 * isExtend before rebuilding them, and the isAccessDenied overloads all funnel into one evaluator
 * that walks the access rules against a caller-supplied SID list. driveConnect drops any existing
 * connection to the server before connecting again, and ignores errors from that drop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.IO;


namespace Common
{
    /// <summary>
    /// All members are static; the only shared state is the static fields declared beside
    /// isAccessDenied, created once when the type is first used and read by
    /// createSecurityFromParent and the access check.
    /// </summary>
    public class FSSecurityUtil
    {
        #region - for connecting share -

        [Flags]
        private enum ResourceScope : uint
        {
            RESOURCE_CONNECTED = 0x00000001,//強調表示に使用されている接続
            RESOURCE_GLOBALNET = 0x00000002,//ネットワークリソースすべて
            RESOURCE_REMEMBERED = 0x00000003,//ログイン時に復元される接続
        }

        // The possible values for the dwType member
        [Flags]
        private enum ResourceType : uint
        {
            RESOURCETYPE_ANY = 0x00000000,//すべてのリソースを含む
            RESOURCETYPE_DISK = 0x00000001,//ディスクリソース
            RESOURCETYPE_PRINT = 0x00000002,//非ディスクリソース
            RESOURCETYPE_UNKNOWN = 0xFFFFFFFF,//指定された種類ではないリソース
        }

        // The possible values for the dwDisplayType member
        [Flags]
        private enum ResourceDisplayType : uint
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,//サーバー上のネットワークリソース
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,//リソースのドメインオブジェクト
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,//リソースのサーバー オブジェクト
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,//リソースの共有オブジェクト
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,//ファイル オブジェクトの共有
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,//ネットワークはグループ全体
            RESOURCEDISPLAYTYPE_TREE = 0x0000000A,//ネットワークはディレクトリ構成
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000B//NDS（NETWARE DIRECTORY SERVICE) コンテナ
        }

        [Flags]
        private enum ResourceUsage : uint
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,//接続可能なリソース
            RESOURCEUSAGE_CONTAINER = 0x00000002,//接続可能なコンテナ
            RESOURCEUSAGE_ATTACHED = 0x00000010,//RESOURCEUSAGE_CONNECTABLE 値と RESOURCEUSAGE_RESERVED 値を設定して接続
            RESOURCEUSAGE_RESERVED = 0x80000000,//予約
            RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED),//リソースが接続可能かどうかに関係なく使用される
        }

        /// <summary>
        /// Field order and types must match the native NETRESOURCE layout, because the struct is
        /// passed by reference to WNetAddConnection2A; CharSet.Ansi marshals the four strings as
        /// ANSI, which pairs with the A-suffixed entry points declared below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct NETRESOURCE
        {
            public uint dwScope;
            public uint dwType;
            public uint dwDisplayType;
            public uint dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        /// <summary>
        /// Returns zero on success and a Win32 error code otherwise; connectShare turns any
        /// non-zero code into an InvalidOperationException built by getMessage.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern uint WNetAddConnection2A([In] ref NETRESOURCE lpNetResource, [In] string lpPassword, [In] string lpUsername, [In] int dwFlags);

        [DllImport("mpr.dll")]
        private static extern uint WNetCancelConnection2A([In] string lpName, [In] int dwFlags, [In] bool fForce);
        #endregion

        /// <summary>
        /// Builds a fresh directory descriptor from scratch, with no input: Administrators as owner
        /// and group, plus a fixed set of allow rules. createDriveDefault serializes it to bytes.
        /// </summary>
        private static DirectorySecurity driveDefault()
        {
            DirectorySecurity ds = new DirectorySecurity();

            //継承設定解除・データ引き継ぎ
            ds.SetAccessRuleProtection(false, true);
            ds.SetAuditRuleProtection(false, true);

            // Owner and group are both the local Administrators group, so the descriptor never
            // depends on the calling account.
            ds.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            ds.SetGroup(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));


            // Administrators and SYSTEM get full control that applies to this folder and
            // propagates to every subfolder and file (ContainerInherit plus ObjectInherit, no
            // propagation limit).
            ds.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));

            ds.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));

            // InheritOnly means this CREATOR OWNER entry grants nothing on the folder itself; it
            // only takes effect on children, where createSecurityFromParent swaps in the actual
            // creator's SID.
            ds.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.InheritOnly,
                    AccessControlType.Allow));

            // Users get read and execute style rights on the folder and on everything below it.
            ds.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.ReadData
                    | FileSystemRights.ReadExtendedAttributes
                    | FileSystemRights.ExecuteFile
                    | FileSystemRights.ReadAttributes
                    | FileSystemRights.ReadPermissions
                    | FileSystemRights.Synchronize,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));


            // AppendData with ContainerInherit only reaches this folder and its subfolders, not
            // files; on a directory this right means creating subfolders.
            ds.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.AppendData,
                    InheritanceFlags.ContainerInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));

            // WriteData is inherit-only and container-only, so Users get it on subfolders but not
            // on this folder or on files; createSecurityFromParent later turns this into an
            // effective entry on each new subfolder.
            ds.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.WriteData,
                    InheritanceFlags.ContainerInherit,
                    PropagationFlags.InheritOnly,
                    AccessControlType.Allow));

            // Everyone gets the read rights on this folder alone: InheritanceFlags.None keeps the
            // entry out of every child descriptor.
            ds.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.ReadData
                    | FileSystemRights.ReadExtendedAttributes
                    | FileSystemRights.ExecuteFile
                    | FileSystemRights.ReadAttributes
                    | FileSystemRights.ReadPermissions
                    | FileSystemRights.Synchronize,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));

            return ds;
        }

        /// <summary>
        /// Reinterprets the rights value as DesiredAccess, lets DesiredAccessExt.ToFileSystemRights
        /// map it, and returns the mapped bits as an int; the same mapping is applied to every
        /// access mask this class writes into a raw ACE.
        /// </summary>
        public static int convFSRight(FileSystemRights fsr)
        {
            DesiredAccess da = (DesiredAccess)fsr;
            return (int)DesiredAccessExt.ToFileSystemRights(da);
        }
        
        /// <summary>
        /// 親フォルダのACLの継承可能なものをセットした新しいACLを作成する.
        /// 親フォルダのCREATOR_OWNERは、creatorの値となる.
        /// 親フォルダのACLがNULLの場合は例外発生.(引継ぎ必要ないはず)
        /// </summary>
        /// <param name="parentSecurity">親フォルダのセキュリティ記述子</param>
        /// <param name="isDir">作成するディレクトリが進行フォルダの場合はtrue</param>
        public static byte[] createSecurityFromParent(byte[] parentSecurity, bool isDir, IdentityReference creator)
        {
            // Only the byte array is checked; a null creator fails later with a
            // NullReferenceException at Translate.
            if (parentSecurity == null)
                throw new ArgumentNullException("parentDescriptor");

            // The creator is resolved to a SID up front because it becomes the owner of the new
            // descriptor and replaces every CREATOR OWNER entry copied from the parent; Translate
            // throws if the account cannot be mapped.
            SecurityIdentifier oidSI = creator.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;

            // The parent is always parsed as a directory, since only a folder can pass inheritable
            // entries down to a new file or folder.
            FileSystemSecurity parentFS = new DirectorySecurity();
            parentFS.SetSecurityDescriptorBinaryForm(parentSecurity);

            // Explicit and inherited rules are both read, in ACL order, as SecurityIdentifier
            // references, so each IdentityReference can be cast to SecurityIdentifier and compared
            // with createOwner.
            AuthorizationRuleCollection rule = parentFS.GetAccessRules(true, true, typeof(SecurityIdentifier));
            // This empty DACL is the fallback result when no parent rule is inheritable; capacity
            // rule.Count is only a size hint.
            DiscretionaryAcl dacl = new DiscretionaryAcl(isDir, false, rule.Count);

            RawAcl aclLst = new RawAcl(dacl.Revision, rule.Count);
            int aclCount = 0;

            // Mask for the ContainerInherit plus InheritOnly pair tested below when deciding
            // whether a subfolder entry becomes effective on the subfolder itself.
            AceFlags noPropFlag = AceFlags.ContainerInherit | AceFlags.InheritOnly;


            foreach (FileSystemAccessRule baseRule in rule)
            {
                // isExtend keeps only rules that flow to this kind of child: ContainerInherit for
                // a folder, ObjectInherit for a file, and no NoPropagateInherit.
                if (!isExtend(baseRule, isDir))
                {
                    continue;
                }
                AceFlags aceFlag = convAceFlag(baseRule.InheritanceFlags, baseRule.PropagationFlags);

                // Get AccessMask
                AceQualifier baseQualifier2 = (baseRule.AccessControlType == AccessControlType.Allow) ? AceQualifier.AccessAllowed : AceQualifier.AccessDenied;
                int accessMask2 = (int)DesiredAccessExt.ToFileSystemRights((DesiredAccess)baseRule.FileSystemRights);

                // An inherit-only parent rule had no effect on the parent, so the child gets an
                // effective copy flagged only as Inherited, with CREATOR OWNER replaced by the
                // creator's SID. Example: CREATOR OWNER FullControl with ContainerInherit,
                // ObjectInherit and InheritOnly yields a creator FullControl entry on either kind
                // of child.
                if ((baseRule.PropagationFlags & PropagationFlags.InheritOnly) != 0)
                {
                    SecurityIdentifier si2 = baseRule.IdentityReference.Equals(createOwner) ? oidSI : (SecurityIdentifier)baseRule.IdentityReference;

                    GenericAce newRules = new CommonAce(AceFlags.Inherited, baseQualifier2, accessMask2, si2, false, null);
                    aclLst.InsertAce(aclCount++, newRules);
                    // A file cannot pass rights on, so it stops after the effective copy; a folder
                    // continues and also gets an inheritable copy that keeps the original SID, so
                    // CREATOR OWNER still resolves for grandchildren.
                    if (!isDir)
                    {
                        continue;
                    }
                }

                // A container-only inherit-only rule becomes effective on the new subfolder.
                // Example from driveDefault: Users WriteData with ContainerInherit and InheritOnly
                // gives an effective entry from the branch above, then flags ContainerInherit plus
                // InheritOnly here; with no ObjectInherit the XOR clears InheritOnly, leaving
                // ContainerInherit plus Inherited.
                if (isDir && (aceFlag & noPropFlag) == noPropFlag && (aceFlag & AceFlags.ObjectInherit) == 0)
                    aceFlag ^= AceFlags.InheritOnly;
                // Every copied entry is marked Inherited so the child's DACL reads as inherited
                // from its parent rather than as its own explicit settings.
                aceFlag |= AceFlags.Inherited;

                GenericAce newRule = new CommonAce(aceFlag, baseQualifier2, accessMask2,
                    (SecurityIdentifier)baseRule.IdentityReference, false, null);

                aclLst.InsertAce(aclCount++, newRule);
            }

            // Only when at least one entry was copied is the DACL rebuilt from the raw list;
            // otherwise the empty DACL from above is used.
            if (aclCount > 0)
            {
                dacl = new DiscretionaryAcl(isDir, false, aclLst);
            }
            rule = parentFS.GetAuditRules(true, true, typeof(SecurityIdentifier));
            // The audit rules go through the same filter and copy steps, producing SystemAudit
            // entries.
            SystemAcl sysacl = new SystemAcl(isDir, false, rule.Count);

            RawAcl sysLst = new RawAcl(sysacl.Revision, rule.Count);
            aclCount = 0;

            foreach (FileSystemAuditRule baseRule in rule)
            {
                if (!isExtend(baseRule, isDir))
                {
                    continue;
                }
                int accessMask = (int)DesiredAccessExt.ToFileSystemRights((DesiredAccess)baseRule.FileSystemRights);

                AceFlags aceFlag = convAceFlag(baseRule.InheritanceFlags, baseRule.PropagationFlags);

                
                // An audit rule that covers both success and failure gets both ACE audit bits at
                // once; the two checks that follow handle rules with a single outcome.
                if (baseRule.AuditFlags == (AuditFlags.Success | AuditFlags.Failure))
                    aceFlag |= AceFlags.AuditFlags;// AuditRuleは監査を指定するため
                // A folder child always gets Inherited, but a file child gets it only when the
                // parent rule was itself inherited, so audit entries taken from the parent's
                // explicit rules stay unflagged on files.
                if (isDir || baseRule.IsInherited)
                    aceFlag |= AceFlags.Inherited;
                if (baseRule.AuditFlags == AuditFlags.Success)
                    aceFlag |= AceFlags.SuccessfulAccess;
                if (baseRule.AuditFlags == AuditFlags.Failure)
                    aceFlag |= AceFlags.FailedAccess;

                // Unlike the DACL path, the effective audit copy keeps the full flag set computed
                // above, including any inheritance flags, and only the SID is swapped for CREATOR
                // OWNER.
                if ((baseRule.PropagationFlags & PropagationFlags.InheritOnly) != 0)
                {
                    SecurityIdentifier si = baseRule.IdentityReference.Equals(createOwner) ? oidSI : (SecurityIdentifier)baseRule.IdentityReference;

                    GenericAce newRules = new CommonAce(aceFlag, AceQualifier.SystemAudit, accessMask, si, false, null);
                    sysLst.InsertAce(aclCount++, newRules);
                    if (!isDir)
                    {
                        continue;
                    }
                }

                GenericAce newRule = new CommonAce(aceFlag,
                    AceQualifier.SystemAudit, accessMask,
                    (SecurityIdentifier)baseRule.IdentityReference, false, null);

                sysLst.InsertAce(aclCount++, newRule);
            }

            if (aclCount > 0)
            {
                sysacl = new SystemAcl(isDir, false, sysLst);
            }


            // The new descriptor is owned by the creator, its group is the Null SID, and no SACL
            // is written when no audit entry survived.
            CommonSecurityDescriptor csd = new CommonSecurityDescriptor(isDir, false,
                ControlFlags.None, oidSI,
                new SecurityIdentifier(WellKnownSidType.NullSid, null), sysacl.Count == 0 ? null : sysacl, dacl
                );
            // Protection false with preserve true leaves both lists open to further inheritance
            // from the parent.
            csd.SetDiscretionaryAclProtection(false, true);
            csd.SetSystemAclProtection(false, true);


            // Serializes to a self-relative byte array sized exactly by BinaryLength.
            byte[] newFSM = new byte[csd.BinaryLength];
            csd.GetBinaryForm(newFSM, 0);

            return newFSM;
        }

        /// <summary>
        /// セキュリティ記述子のACEから継承フラグを外し、継承を無効にした新しいセキュリティ記述子を作成する.
        /// </summary>
        /// <param name="baseSecurity">元のセキュリティ記述子</param>
        /// <param name="isDir">ディレクトリの場合はtrue</param>
        public static byte[] deleteInherited(byte[] baseSecurity, bool isDir)
        {
            // The descriptor is parsed as file or folder security according to isDir, so the
            // container semantics of the rebuilt lists match the object.
            FileSystemSecurity baseFS = null;
            if (!isDir)
                baseFS = new FileSecurity();
            else
                baseFS = new DirectorySecurity();
            baseFS.SetSecurityDescriptorBinaryForm(baseSecurity);

            AuthorizationRuleCollection rule = baseFS.GetAccessRules(true, true, typeof(SecurityIdentifier));
            DiscretionaryAcl dacl = new DiscretionaryAcl(isDir, false, rule.Count);

            RawAcl aclLst = new RawAcl(dacl.Revision, rule.Count);
            int aclCount = 0;

            // Each rule, including inherited ones, is rebuilt as an explicit ACE in its original
            // ACL order; convAceFlag only maps inheritance and propagation bits, so the new ACE
            // carries no Inherited flag. Entries that were inherited therefore become explicit
            // copies, and the object keeps the same effective rights.
            foreach (FileSystemAccessRule baseRule in rule)
            {
                AceFlags aceFlag = convAceFlag(baseRule.InheritanceFlags, baseRule.PropagationFlags);

                AceQualifier baseQualifier = (baseRule.AccessControlType == AccessControlType.Allow) ? AceQualifier.AccessAllowed : AceQualifier.AccessDenied;
                int accessMask = (int)DesiredAccessExt.ToFileSystemRights((DesiredAccess)baseRule.FileSystemRights);

                if ((aceFlag & AceFlags.Inherited) != 0)
                    aceFlag ^= AceFlags.Inherited;

                GenericAce newRule = new CommonAce(aceFlag, baseQualifier, accessMask,
                    (SecurityIdentifier)baseRule.IdentityReference, false, null);

                aclLst.InsertAce(aclCount++, newRule);
            }

            if (aclCount > 0)
            {
                dacl = new DiscretionaryAcl(isDir, false, aclLst);
            }
            rule = baseFS.GetAuditRules(true, true, typeof(SecurityIdentifier));
            SystemAcl sysacl = new SystemAcl(isDir, false, rule.Count);

            RawAcl sysLst = new RawAcl(sysacl.Revision, rule.Count);
            aclCount = 0;

            foreach (FileSystemAuditRule baseRule in rule)
            {
                int accessMask = (int)DesiredAccessExt.ToFileSystemRights((DesiredAccess)baseRule.FileSystemRights);

                AceFlags aceFlag = convAceFlag(baseRule.InheritanceFlags, baseRule.PropagationFlags);

                if ((aceFlag & AceFlags.Inherited) != 0)
                    aceFlag ^= AceFlags.Inherited;

                GenericAce newRule = new CommonAce(aceFlag,
                    AceQualifier.SystemAudit, accessMask,
                    (SecurityIdentifier)baseRule.IdentityReference, false, null);

                sysLst.InsertAce(aclCount++, newRule);
            }

            if (aclCount > 0)
            {
                sysacl = new SystemAcl(isDir, false, sysLst);
            }

            // Owner and group come straight from the input descriptor, so only the ACLs and their
            // protection change.
            CommonSecurityDescriptor csd = new CommonSecurityDescriptor(isDir, false,
                ControlFlags.None,
                (SecurityIdentifier)baseFS.GetOwner(typeof(SecurityIdentifier)),
                (SecurityIdentifier)baseFS.GetGroup(typeof(SecurityIdentifier)),
                sysacl.Count == 0 ? null : sysacl, dacl
                );
            // Both lists are marked protected, which stops further inheritance from the parent;
            // preserve true has nothing left to convert because every entry is already explicit.
            csd.SetDiscretionaryAclProtection(true, true);
            csd.SetSystemAclProtection(true, true);

            byte[] newFSM = new byte[csd.BinaryLength];
            csd.GetBinaryForm(newFSM, 0);

            return newFSM;
        }

        /// <summary>
        /// 渡された情報が継承可能かチェック.
        /// 親がnullの場合もfalse.
        /// </summary>
        private static bool isExtend(AuthorizationRule parent, bool isDir)
        {
            // Returns true only when the rule can reach this kind of child. Examples:
            // ContainerInherit alone passes for a folder but fails for a file; ObjectInherit plus
            // NoPropagateInherit fails for both, and so does InheritanceFlags.None.
            if (parent == null)
                return false;

            if (parent.InheritanceFlags == InheritanceFlags.None)
                return false;

            if (isDir && (parent.InheritanceFlags & InheritanceFlags.ContainerInherit) == 0)
                return false;

            if (!isDir && (parent.InheritanceFlags & InheritanceFlags.ObjectInherit) == 0)
                return false;

            if ((parent.PropagationFlags & PropagationFlags.NoPropagateInherit) != 0)
                return false;

            return true;
        }

        /// <summary>
        /// Translates the .NET inheritance and propagation enums into raw ACE flags bit by bit and
        /// never adds Inherited or audit bits. Example: ContainerInherit plus ObjectInherit with
        /// InheritOnly gives ContainerInherit, ObjectInherit and InheritOnly.
        /// </summary>
        public static AceFlags convAceFlag(InheritanceFlags iflg, PropagationFlags pflg)
        {
            AceFlags flag = AceFlags.None;
            if (((int)iflg & (int)InheritanceFlags.ContainerInherit) > 0) flag |= AceFlags.ContainerInherit;
            if (((int)iflg & (int)InheritanceFlags.ObjectInherit) > 0) flag |= AceFlags.ObjectInherit;
            if (((int)pflg & (int)PropagationFlags.InheritOnly) > 0) flag |= AceFlags.InheritOnly;
            if (((int)pflg & (int)PropagationFlags.NoPropagateInherit) > 0) flag |= AceFlags.NoPropagateInherit;
            return flag;
        }

        public static byte[] createDriveDefault()
        {
            return driveDefault().GetSecurityDescriptorBinaryForm();
        }

        /// <summary>
        /// Returns an in-memory security object; nothing is written to disk. The owner gets
        /// ownerRights, which apply to this object and, on a folder, to all children.
        /// </summary>
        public static FileSystemSecurity create(IdentityReference owner, FileSystemRights ownerRights, IdentityReference group, bool isDir)
        {
            if (owner == null)
                throw new ArgumentNullException("owner");

            FileSystemSecurity ds = null;

            if (isDir)
                ds = new DirectorySecurity();
            else
                ds = new FileSecurity();

            //継承設定解除・データ引き継ぎ
            ds.SetAccessRuleProtection(false, true);
            ds.SetAuditRuleProtection(false, true);

            // owner must not be null, so the check at the top throws ArgumentNullException before
            // any work; a null group falls back to the Null SID.
            ds.SetOwner(owner);
            if (group != null)
                ds.SetGroup(group);
            else
                ds.SetGroup(new SecurityIdentifier(WellKnownSidType.NullSid, null));

            ds.AddAccessRule(new FileSystemAccessRule(
                    owner,
                    ownerRights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));

            return ds;
        }

        /// <summary>
        /// FileSystemSecurityのパラメータを取得して、ACLを指定した形で返す。
        /// </summary>
        /// <param name="baseData">セキュリティ記述子(バイナリ形式)</param>
        /// <param name="section">更新データから採用するセクション</param>
        /// <param name="updateData">更新データ</param>
        public static FileSystemSecurity merge(byte[] baseData, AccessControlSections section, FileSystemSecurity updateData)
        {
            // section names the parts to take from updateData; for All, updateData is returned
            // untouched and baseData is ignored.
            if (AccessControlSections.All.Equals(section))
                return updateData;

            // XOR with All gives the complementary sections. Example: section Access gives Audit,
            // Owner and Group, so those parts are overwritten from baseData and updateData keeps
            // only its own DACL.
            AccessControlSections secItem = section ^ AccessControlSections.All;

            // updateData itself is modified and returned, so the caller's object changes in place.
            updateData.SetSecurityDescriptorBinaryForm(baseData, secItem);

            return updateData;
        }

        /// <summary>
        /// Produces a multi-line diagnostic dump: raw bytes, SDDL, owner and group names, the rule
        /// types, the canonical and protected flags, and one line per access and audit rule.
        /// </summary>
        public static string getSecuritystr(FileSystemSecurity sec, string serverName)
        {
            StringBuilder sb = new StringBuilder();
            byte[] sd = sec.GetSecurityDescriptorBinaryForm();

            // Each byte is appended as a decimal number with no separator, so bytes 1, 0 and 4
            // appear as "104"; the line cannot be parsed back into bytes.
            foreach (byte b in sd)
            {
                sb.Append(b);
            }
            sb.Append("\r\n");

            sb.Append(sec.GetSecurityDescriptorSddlForm(AccessControlSections.All));
            sb.Append("\r\n");

            sb.AppendFormat("Owner::{0}; Group::{1};\r\n",
                AccountUtil.getAccountNameStr(serverName, (SecurityIdentifier)sec.GetOwner(typeof(SecurityIdentifier))),
                AccountUtil.getAccountNameStr(serverName, (SecurityIdentifier)sec.GetGroup(typeof(SecurityIdentifier))));

            sb.AppendFormat("AccessRuleType :{0}; AuditRuleType :{1}; AccessRightType :{2};\r\n",
                sec.AccessRuleType, sec.AuditRuleType, sec.AccessRightType);

            sb.AppendFormat("AreAccessRulesCanonical :{0}; AreAccessRulesProtected :{1};\r\n",
                sec.AreAccessRulesCanonical, sec.AreAccessRulesProtected);

            sb.AppendFormat("AreAuditRulesCanonical :{0}; AreAuditRulesProtected :{1};\r\n",
                sec.AreAuditRulesCanonical, sec.AreAuditRulesProtected);

            sb.Append("ACL----------\r\n").Append(
                getACLstr(sec.GetAccessRules(true, true, typeof(SecurityIdentifier)), serverName)).Append("\r\n");

            sb.Append("AUL----------\r\n").Append(
                getAULstr(sec.GetAuditRules(true, true, typeof(SecurityIdentifier)), serverName)).Append("\r\n");

            return sb.ToString();
        }

        /// <summary>
        /// Formats one bracketed line per access rule; identities are turned into names by
        /// AccountUtil.getAccountNameStr for the given server.
        /// </summary>
        private static string getACLstr(AuthorizationRuleCollection acls, string serverName)
        {
            StringBuilder sb = new StringBuilder();
            string pattern =
 "[IdentityReference:{0}; FileSystemRights:{1}; AccessControlType:{2}; InheritanceFlags:{3}; IsInherited:{4}; PropagationFlags:{5}]\r\n";

            foreach (FileSystemAccessRule rule in acls)
            {
                sb.AppendFormat(pattern,
                    AccountUtil.getAccountNameStr(serverName, (SecurityIdentifier)rule.IdentityReference),
                    rule.FileSystemRights, rule.AccessControlType,
                    rule.InheritanceFlags, rule.IsInherited, rule.PropagationFlags);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same line layout as getACLstr, but it shows audit flags in place of the allow or deny
        /// type.
        /// </summary>
        private static string getAULstr(AuthorizationRuleCollection acls, string serverName)
        {
            StringBuilder sb = new StringBuilder();
            string pattern =
"[IdentityReference:{0}; FileSystemRights:{1}; AuditFlags:{2}; InheritanceFlags:{3}; IsInherited:{4}; PropagationFlags:{5}]\r\n";

            foreach (FileSystemAuditRule rule in acls)
            {
                sb.AppendFormat(pattern,
                    AccountUtil.getAccountNameStr(serverName, (SecurityIdentifier)rule.IdentityReference),
                    rule.FileSystemRights, rule.AuditFlags,
                    rule.InheritanceFlags, rule.IsInherited, rule.PropagationFlags);
            }
            return sb.ToString();
        }

        /// <summary>
        /// DirectoryInfoのACLからSYSTEMアカウント以外を削除する
        /// </summary>
        public static void eliminateExceptSystemACL(DirectoryInfo dinf)
        {
            eliminateAnotherACL(dinf, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
        }

        /// <summary>
        /// Replaces the folder's whole DACL with one full-control rule for the given account and
        /// writes it back to disk; local paths only.
        /// </summary>
        public static void eliminateAnotherACL(DirectoryInfo dinf, SecurityIdentifier account)
        {
            // UNC paths are skipped without any error, so the call has no effect on a share path.
            if (dinf.FullName.StartsWith(@"\\")) return;

            // Rules are read before protection is switched on, so the list below still names
            // inherited identities.
            DirectorySecurity secDir = dinf.GetAccessControl(AccessControlSections.All);

            List<IdentityReference> sidLst = new List<IdentityReference>();
            AuthorizationRuleCollection rules = secDir.GetAccessRules(true, true, typeof(SecurityIdentifier));

            secDir.SetAccessRuleProtection(true, false);//継承を無効にし、継承された規則は破棄する

            // Purging every identity found removes all explicit entries; the inherited ones are
            // already gone after protection, so only the rule added next remains.
            foreach (FileSystemAccessRule far in rules)
            {
                secDir.PurgeAccessRules(far.IdentityReference);
            }
                // The single remaining rule gives the account full control over the folder and
                // everything below it.
                secDir.AddAccessRule(new FileSystemAccessRule(account,
                   FileSystemRights.FullControl,
                   InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                   PropagationFlags.None,
                   AccessControlType.Allow));
            // Nothing reaches the file system until this call; it needs the right to change
            // permissions on the folder.
            dinf.SetAccessControl(secDir);
        }

        /// <summary>
        /// Connects to a UNC resource without mapping a drive letter, since lpLocalName stays null.
        /// </summary>
        public static void connectShare(string remoteName, string userName, string passWord)
        {
            NETRESOURCE ns = new NETRESOURCE();
            // The numbers match the constants named in the private enums above: global network
            // scope, disk type, share display type, connectable usage.
            ns.dwScope = 2; //RESOURCE_GLOBALNET
            ns.dwType = 1; //RESOURCETYPE_DISK
            ns.dwDisplayType = 3; //RESOURCEDISPLAYTYPE_SHARE
            ns.dwUsage = 1; //RESOURCEUSAGE_CONNECTABLE
            ns.lpLocalName = null;
            ns.lpRemoteName = remoteName;
            ns.lpComment = null;
            ns.lpProvider = null;

            // Call the WNetAddConnection2 function to make the connection,
            // specifying a persistent connection.
            uint retVal = WNetAddConnection2A(ref ns, passWord, userName, 1);
            // getMessage always returns text, so any non-zero code ends in an
            // InvalidOperationException.
            if (retVal == 0) return;
            string msg = getMessage(retVal);
            if (msg != null) throw new InvalidOperationException(msg);
        }

        /// <summary>
        /// Cancels the connection named by remoteName with flags 1 and force true; only the return
        /// code of the second call is checked.
        /// </summary>
        public static void disconnectShare(string remoteName)
        {
            // Call the WNetCancelConnection2 function to remove the connection,
            // specifying update of the user profile.
            uint retVal = WNetCancelConnection2A(remoteName, 1, true);
            retVal = WNetCancelConnection2A(remoteName, 1, true);
            if (retVal == 0) return;
            string msg = getMessage(retVal);
            if (msg != null) throw new InvalidOperationException(msg);
        }

        /// <summary>
        /// Combines the system message for the Win32 code with the code in parentheses, for example
        /// "... (1326)" for code 1326.
        /// </summary>
        private static string getMessage(uint return_code)
        {
            String msg = new System.ComponentModel.Win32Exception((int)return_code).Message + 
                "(" + return_code.ToString() + ")";

            return msg;
        }

        /// <summary>
        /// Parses the raw descriptor as file or folder security, then delegates to the rule walk
        /// below.
        /// </summary>
        public static bool isAccessDenied(bool isDir, byte[] fsb, List<SecurityIdentifier> roles, FileSystemRights rights)
        {
            FileSystemSecurity fss = null;
            if (!isDir)
                fss = new FileSecurity();
            else
                fss = new DirectorySecurity();
            fss.SetSecurityDescriptorBinaryForm(fsb);

            return isAccessDenied(fss, roles, rights);
        }

        /// <summary>
        /// Compared against parent rule identities in createSecurityFromParent to spot CREATOR
        /// OWNER entries that must be replaced by the creator's SID.
        /// </summary>
        private static SecurityIdentifier createOwner = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
        private static SecurityIdentifier admin = 
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        private static readonly ILogger logger = LogManager.GetLogger();

        /// <summary>
        /// The request is passed by reference to a local copy, so any rights added for
        /// MAXIMUM_ALLOWED are not visible to this caller.
        /// </summary>
        public static bool isAccessDenied(FileSystemSecurity fss, List<SecurityIdentifier> roles, FileSystemRights rights)
        {
            DesiredAccess da = (DesiredAccess)rights;
            return isAccessDenied(fss, roles, ref da);
        }

        /// <summary>
        /// Returns true when some requested right is still unmet after walking the ACL for the SIDs
        /// in roles. roles[0] is treated as the user's own SID, and the list is changed in place
        /// when it holds the owner. da is also changed in place when MAXIMUM_ALLOWED is requested.
        /// </summary>
        public static bool isAccessDenied(FileSystemSecurity fss, List<SecurityIdentifier> roles, ref DesiredAccess da)
        {
            SecurityIdentifier owner = (SecurityIdentifier)fss.GetOwner(typeof(SecurityIdentifier));

            // rmDenied starts as the full request and loses bits as allow entries grant them.
            // Example: request ReadData plus WriteData; an allow for ReadData leaves WriteData,
            // and a later allow for WriteData leaves 0, so the result is false.
            FileSystemRights originR = DesiredAccessExt.ToFileSystemRights(da);
            FileSystemRights rmDenied = originR;

            //セキュリティ記述子にACEを指定した順に精査する必要がある
            var fars = fss.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>();

            // The MAXIMUM_ALLOWED test reads da before the loop, so rights added during the walk
            // do not change it.
            bool reqMax = (da & DesiredAccess.MAXIMUM_ALLOWED) == DesiredAccess.MAXIMUM_ALLOWED;

            foreach (FileSystemAccessRule far in fars)
            {
                // Inherit-only entries apply to children, not to this object, so they cannot grant
                // or deny here.
                if (((int)far.PropagationFlags & (int)PropagationFlags.InheritOnly) > 0) continue;

                SecurityIdentifier user = (SecurityIdentifier)far.IdentityReference;

                // Only entries whose SID appears in roles count; entries for other accounts are
                // ignored.
                if (!roles.Contains(user)) continue;

                DesiredAccess farRights = (DesiredAccess)far.FileSystemRights;

                if (far.AccessControlType == AccessControlType.Allow)
                {
                    //リクエストに '最大アクセス'があり、所有者の場合は許可されたアクセスも付与する。
                    if (reqMax && user.Equals(roles[0]))
                    {
                        // With MAXIMUM_ALLOWED, every allow entry for roles[0] is OR-ed into da,
                        // so the caller receives the accumulated rights through the ref parameter.
                        logger.DebugFormat("MAXIMUM_ALLOWED:: {0}", far.FileSystemRights);
                        da |= farRights;
                    }

                    // Bits both granted here and still pending are removed; the XOR can only clear
                    // bits because tmpR is a subset of rmDenied.
                    FileSystemRights tmpR = DesiredAccessExt.ToFileSystemRights(farRights) & rmDenied;
                    if ((uint)tmpR != 0)
                        rmDenied ^= tmpR;//拒否対象から外す。
                }
                else//拒否の場合
                {
                    // A deny that hits any requested bit resets rmDenied to the whole request and
                    // stops the walk, so it wins even when earlier allows had covered those bits.
                    // In the ReadData plus WriteData example, a deny for WriteData placed after
                    // both allows makes the result true.
                    if ((DesiredAccessExt.ToFileSystemRights(farRights) & originR) != 0)
                    {
                        rmDenied = originR;//拒否してしまう場合は、忘れてなかったことにする。
                        break;// 権限が拒否なら、即終了
                    }
                }

            };

            // Owners always keep ReadAttributes, ReadPermissions and ChangePermissions. CREATOR
            // OWNER is added to the caller's list after the walk, so it affects only later calls
            // that reuse the list, and repeated calls add it again.
            if (roles.Contains(owner))
            {
                roles.Add(new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null));

                if ((rmDenied & FileSystemRights.ReadAttributes) != 0)
                    rmDenied ^= FileSystemRights.ReadAttributes;
                if ((rmDenied & FileSystemRights.ReadPermissions) != 0)
                    rmDenied ^= FileSystemRights.ReadPermissions;
                if ((rmDenied & FileSystemRights.ChangePermissions) != 0)
                    rmDenied ^= FileSystemRights.ChangePermissions;
            }
            // Administrators always keep ReadAttributes and TakeOwnership.
            if (roles.Contains(admin))
            {
                if ((rmDenied & FileSystemRights.ReadAttributes) != 0)
                    rmDenied ^= FileSystemRights.ReadAttributes;
                if ((rmDenied & FileSystemRights.TakeOwnership) != 0)
                    rmDenied ^= FileSystemRights.TakeOwnership;
            }

            // ReadAttributes is cleared for every caller, so a request for it alone is never
            // reported as denied.
            if ((rmDenied & FileSystemRights.ReadAttributes) != 0)
                rmDenied ^= FileSystemRights.ReadAttributes;

            // An empty ACL leaves the whole request pending, so the result is true unless only the
            // rights cleared above were requested or the request was 0.
            return (uint)rmDenied != 0;
        }

        /// <summary>
        /// True only for process id 4 combined with the exact SID string; the comparison is
        /// ordinal, so any other spelling of the SID fails.
        /// </summary>
        public static bool isSystemAccess(long procid, string sid)
        {
            return procid == 4 && "S-1-5-18".Equals(sid);
        }

        /// <summary>
        /// Reconnects to the server part of a UNC path; a local path returns at once without any
        /// connection.
        /// </summary>
        public static void driveConnect(string path, string user_id, string passwd)
        {
            if (!path.StartsWith(@"\\"))
                return;

            // Searching from index 2 skips the leading backslashes. Example: "\\srv\share\dir"
            // finds index 5 and gives "\\srv"; "\\srv" alone has no further backslash and is used
            // whole.
            int index = path.IndexOf(@"\", 2);
            string machinename = (index < 0) ? path : path.Substring(0, index);


            // Null credentials are replaced by empty strings before they reach
            // WNetAddConnection2A.
            if (passwd == null)
                passwd = "";
            if (user_id == null)
                user_id = "";


            try
            {
                //ネットワークネームで接続していたらERROR31になる。定期的にいけるらしい。
                disconnectShare(machinename);
            }
            catch (Exception) { }
            // Errors from connectShare are not caught, so a failed connection reaches the caller
            // as an InvalidOperationException.
            connectShare(machinename, user_id, passwd);
        }

        /// <summary>
        /// Prefixes a bare user name with the server name taken from a UNC path. Example: "bob"
        /// with "\\srv\share" gives "srv\bob"; "dom\bob" or a local path is returned unchanged.
        /// </summary>
        public static string ComplementPCNameOfUserName(string userName, string path)
        {
            string newName = userName;
            if (userName.Contains(@"\"))
            {
                return newName;
            }
            if (path.StartsWith(@"\\"))
            {
                int i2 = path.IndexOf(@"\", 2);
                // The check needs a backslash after at least one server character; "\\srv" with no
                // share part gives -1, and "\\\x" gives 2, and both leave the name unchanged.
                if (2 < i2)
                {
                    string machinename = path.Substring(2, i2 - 2);
                    newName = machinename + @"\" + userName;
                }
            }

            return newName;
        }

        /// <summary>
        /// Produces a descriptor for the top recycle bin folder, and the result depends on whether
        /// pattern names exactly "\RECYCLER", compared case-insensitively through ToUpper.
        /// </summary>
        public static byte[] getRecycleBinSecurity(byte[] binSecurity, string pattern)
        {
            SecurityIdentifier world = new SecurityIdentifier("S-1-1-0");
            SecurityIdentifier ownerRight = new SecurityIdentifier("S-1-3-0");
            SecurityIdentifier system = new SecurityIdentifier("S-1-5-18");
            SecurityIdentifier administrators = new SecurityIdentifier("S-1-5-32-544");
            SecurityIdentifier users = new SecurityIdentifier("S-1-5-32-545");

            DirectorySecurity ds = new DirectorySecurity();
            if (pattern.ToUpper().Equals(@"\RECYCLER"))
            {
                // The whole input descriptor is used: inherited entries are copied as explicit
                // ones before protection cuts inheritance, and then every Everyone rule is
                // removed.
                ds.SetSecurityDescriptorBinaryForm(binSecurity);
                ds.SetAccessRuleProtection(true, true);// 継承をオフにして もともとの継承ACEはコピーして残す
                ds.PurgeAccessRules(world);
            }
            else
            {
                // Only audit, owner and group are taken from the input; the DACL is built from
                // scratch below.
                ds.SetSecurityDescriptorBinaryForm(binSecurity,
                    AccessControlSections.Audit | AccessControlSections.Owner | AccessControlSections.Group);

                ds.AddAccessRule(new FileSystemAccessRule(
                    system,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                ds.AddAccessRule(new FileSystemAccessRule(
                        administrators,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));

                // The three Users rules use the constructor without inheritance flags, so they
                // apply to this folder alone.
                ds.AddAccessRule(new FileSystemAccessRule(
                        users,
                        FileSystemRights.ReadAndExecute,
                        AccessControlType.Allow));

                ds.AddAccessRule(new FileSystemAccessRule(
                        users,
                        FileSystemRights.AppendData,
                        AccessControlType.Allow));
                ds.AddAccessRule(new FileSystemAccessRule(
                        users,
                        FileSystemRights.WriteAttributes,// Contains FILE_WRITE_ATTRIBUTES
                        AccessControlType.Allow));
                // Protected without preserving, so nothing is inherited from the parent and only
                // the five rules above remain.
                ds.SetAccessRuleProtection(true, false);
            }
            return ds.GetSecurityDescriptorBinaryForm();
        }

        /// <summary>
        /// Produces a descriptor for a per-user folder under the recycle bin; the exact path
        /// "\RECYCLER\" plus the user's value gets a hand-built raw DACL, and any other path gets a
        /// rebuilt DACL with full control for system, administrators and the user.
        /// </summary>
        public static byte[] getRecycleBinSubFolderSecurity(byte[] binSecurity, IdentityReference user, string pattern)
        {
            SecurityIdentifier ownerRight = new SecurityIdentifier("S-1-3-0");
            SecurityIdentifier system = new SecurityIdentifier("S-1-5-18");
            SecurityIdentifier administrators = new SecurityIdentifier("S-1-5-32-544");
            SecurityIdentifier users = new SecurityIdentifier("S-1-5-32-545");

            byte[] result = null;
            // pattern is upper-cased but user.Value is not, so the match only succeeds when the
            // value is already upper-case.
            if (pattern.ToUpper().Equals(@"\RECYCLER\" + user.Value))
            {
                SecurityIdentifier owner = user as SecurityIdentifier;//owner=ユーザー
                SecurityIdentifier group = administrators;//group=Administrators

                List<SecurityIdentifier> sidList = new List<SecurityIdentifier>();

                // The order of this list sets the ACE order: user, then system, then
                // administrators.
                sidList.Add(user as SecurityIdentifier);
                sidList.Add(system);
                sidList.Add(administrators);

                RawAcl rawDacl = null;

                // Capacity 6 matches the two entries written for each of the three SIDs.
                rawDacl = new RawAcl(RawAcl.AclRevision, 6);


                // Each SID gets one entry that applies to this folder and one inherit-only entry
                // with both inherit flags that applies only to children; both use fixed access
                // masks.
                foreach (SecurityIdentifier si in sidList)
                {
                    //allow
                    CommonAce dace = new CommonAce(AceFlags.None,
                        AceQualifier.AccessAllowed,
                        2032127, si, false, null);
                    rawDacl.InsertAce(rawDacl.Count, dace);

                    //ContainerInherit, ObjectInherit to Folder
                    CommonAce rqtace = new CommonAce(AceFlags.ObjectInherit | AceFlags.ContainerInherit
                            | AceFlags.InheritOnly,
                        AceQualifier.AccessAllowed, 0x10000000, si, false, null);
                    rawDacl.InsertAce(rawDacl.Count, rqtace);
                }

                // The control flags mark only a present DACL and the self-relative form, so the
                // DACL is not protected and no SACL is written; the owner is the user and the
                // group is administrators.
                RawSecurityDescriptor rsd = new RawSecurityDescriptor(
                    ControlFlags.DiscretionaryAclPresent | ControlFlags.SelfRelative,
                    owner, group,
                    null,// no SACL
                    rawDacl);

                result = new byte[rsd.BinaryLength];
                rsd.GetBinaryForm(result, 0);
            }
            else
            {
                DirectorySecurity ds = new DirectorySecurity();

                // Only audit, owner and group come from the input descriptor; every access rule
                // below is new.
                ds.SetSecurityDescriptorBinaryForm(binSecurity,
                        AccessControlSections.Audit | AccessControlSections.Owner | AccessControlSections.Group);


                ds.AddAccessRule(new FileSystemAccessRule(
                    system,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                ds.AddAccessRule(new FileSystemAccessRule(
                        administrators,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));

                ds.AddAccessRule(new FileSystemAccessRule(
                        user,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                // Protection without preserve leaves exactly the three full-control rules, none
                // inherited.
                ds.SetAccessRuleProtection(true, false);
                result = ds.GetSecurityDescriptorBinaryForm();
            }
            return result;
        }
    }
}
