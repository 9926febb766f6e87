/*
 * Reads local Windows groups and their members through System.DirectoryServices.AccountManagement
 * and reports them as dictionaries keyed by SID or by name. Domain members are resolved against
 * the machine's domain when needed. Local queries use a machine PrincipalContext; domain queries
 * use a domain context opened with the user name and password held by the instance, which come
 * from the constructor arguments or an IDomainSetting. Group enumerations skip principals that are
 * not groups, and a group whose members cannot be read is left out of the result. Member checks
 * and the domain connectivity test build on the same two context helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public class ImprovmentWinAccountController
    {
        private const int invalidGroupErrorCode = -2147023520; //unsigned:0x80070520 
        /// <summary>
        /// Credentials for domain contexts; they stay empty unless a constructor supplies them.
        /// </summary>
        private string userName = "";
        private string passwd = "";


        public ImprovmentWinAccountController(string userName, string passwd)
        {
            this.userName = userName;
            this.passwd = passwd;
        }

        public ImprovmentWinAccountController(IDomainSetting setting)
        {
            // Credentials are copied only when the setting asks to log in to the domain; otherwise
            // both fields keep their initial values.
            if (setting.IsLoginDomain)
            {
                userName = setting.UserName;
                passwd = setting.UserPass;
            }
        }

        public ImprovmentWinAccountController() { }

        #region getPrincipalContext
        /// <summary>
        /// ローカルマシンのprincipalを取得する
        /// </summary>
        /// <returns></returns>
        private System.DirectoryServices.AccountManagement.PrincipalContext getPrincipalContext()
        {
            System.DirectoryServices.AccountManagement.PrincipalContext context = null;
            try
            {
                // Opens a context on the local machine's account store under the current process
                // identity; a COM failure is rethrown as InvalidOperationException.
                context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Machine, Environment.MachineName);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                throw new InvalidOperationException("PrincipalContext取得失敗", e);
            }
            return context;
        }

        /// <summary>
        /// ドメインのprincipalを取得する
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private System.DirectoryServices.AccountManagement.PrincipalContext getPrincipalContext(string address)
        {
            System.DirectoryServices.AccountManagement.PrincipalContext context = null;
            try
            {
                // Binds to the domain at address using the stored credentials. A COM failure
                // becomes InvalidOperationException and an unreachable server becomes
                // DomainConnectionException; connectDomainAccount turns either into false.
                context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, address, userName, passwd);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                throw new InvalidOperationException("PrincipalContext取得失敗", e);
            }
            catch (System.DirectoryServices.AccountManagement.PrincipalServerDownException e)
            {
                // ドメインに接続できなかった
                throw new DomainConnectionException("ドメインサーバに接続できませんでした。", e);
            }
            return context;
        }
        #endregion

        public bool isDomainSID(string memberSID)
        {
            bool result = false;
            // The domain part of a SID is everything before its last dash: S-1-5-21-A-B-C-1105
            // gives S-1-5-21-A-B-C, which is then compared with the machine's domain SID. A string
            // with no dash makes Substring throw ArgumentOutOfRangeException.
            string domainSid = memberSID.Substring(0, memberSID.LastIndexOf("-"));
            result = string.Equals(domainSid, ComputerInfo.DomainSID.Value);

            return result;
        }


        /// <summary>
        /// グループに所属する全ユーザ情報について　メンバSID => グループたち　というディクショナリを生成する。
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, List<string>> getUserBelongGroups()
        {
            // Inverts group membership: each member SID that is not well known maps to the names
            // of every local group that lists it.
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
            WinAccountController sidResolver = new WinAccountController();

            using (System.DirectoryServices.AccountManagement.PrincipalSearcher groupSearcher = new System.DirectoryServices.AccountManagement.PrincipalSearcher(new System.DirectoryServices.AccountManagement.GroupPrincipal(this.getPrincipalContext())))
            {
                foreach (System.DirectoryServices.AccountManagement.Principal p in groupSearcher.FindAll())
                {
                    using (p)//there's nothing to dispose but it's needed https://stackoverflow.com/questions/16928048/cast-in-using-statement
                    {
                        System.DirectoryServices.AccountManagement.GroupPrincipal g = p as System.DirectoryServices.AccountManagement.GroupPrincipal;
                        // The searcher is seeded with a GroupPrincipal, yet each result is still
                        // checked, and anything that is not a group is skipped.
                        if (g == null)
                        {
                            continue;
                        }
                        try
                        {
                            using (System.DirectoryServices.AccountManagement.PrincipalSearchResult<System.DirectoryServices.AccountManagement.Principal> pPse = g.GetMembers())
                            {
                                foreach (System.DirectoryServices.AccountManagement.Principal m in pPse)
                                {
                                    // Members whose SID WinAccountController treats as well known
                                    // are left out of the result.
                                    if (sidResolver.isWellKnownSID(m.Sid.Value))
                                    {
                                        continue;
                                    }

                                    List<string> groupList = null;
                                    // A missing key raises KeyNotFoundException, and the catch
                                    // uses it to create the member's list on first sight; a member
                                    // of three groups ends up with a list of three group names.
                                    try
                                    {
                                        groupList = result[m.Sid.Value];
                                    }
                                    catch (KeyNotFoundException)
                                    {
                                        groupList = new List<string>();
                                        result.Add(m.Sid.Value, groupList);
                                    }

                                    groupList.Add(g.Name);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Failing to read one group's members drops only that group and the
                            // loop continues; the error is logged only when debug logging is
                            // enabled.
                            if (logger.IsDebugEnabled)
                            {
                                logger.Error("メンバを取得できなかったグループが存在します。グループ名：" + g.Name, e);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// グループに所属する全ユーザ情報について　グループSID => メンバたち（SIDで指定）　というディクショナリを生成する。
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string[]> getGroupMember()
        {
            // Maps each local group SID to the SIDs of its members that are not well known.
            Dictionary<string, string[]> result = new Dictionary<string, string[]>();
            WinAccountController sidResolver = new WinAccountController();

            using (System.DirectoryServices.AccountManagement.PrincipalSearcher groupSearcher = new System.DirectoryServices.AccountManagement.PrincipalSearcher(new System.DirectoryServices.AccountManagement.GroupPrincipal(this.getPrincipalContext())))
            {
                foreach (System.DirectoryServices.AccountManagement.Principal p in groupSearcher.FindAll())
                {
                    using (p)//there's nothing to dispose but it's needed https://stackoverflow.com/questions/16928048/cast-in-using-statement
                    {
                        System.DirectoryServices.AccountManagement.GroupPrincipal g = p as System.DirectoryServices.AccountManagement.GroupPrincipal;
                        if (g == null)
                        {
                            continue;
                        }
                        try
                        {
                            using (System.DirectoryServices.AccountManagement.PrincipalSearchResult<System.DirectoryServices.AccountManagement.Principal> pPse = g.GetMembers())
                            {
                                List<string> memberNames = new List<string>();
                                foreach (System.DirectoryServices.AccountManagement.Principal m in pPse)
                                {
                                    if (sidResolver.isWellKnownSID(m.Sid.Value))
                                    {
                                        continue;
                                    }
                                    memberNames.Add(m.Sid.Value);
                                }
                                // Groups with no members left after filtering are omitted rather
                                // than stored with an empty array.
                                if (memberNames.Any())
                                {
                                    result.Add(g.Sid.Value, memberNames.ToArray());
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Error("メンバを取得できなかったグループが存在します。グループ名：" + g.Name, e);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// SID対応で構成されているグループ情報をドメイン名つきで返します。メンバのnullをはじいたものを返す
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string[]> getGroupMemberAll(bool isReturnedBySid)
        {

            // Unlike the two public enumerations above, this keeps well-known members. Each group
            // is keyed by SID or by SAM account name depending on isReturnedBySid, and member
            // names come from getMemberName.
            Dictionary<string, string[]> result = new Dictionary<string, string[]>();

            using (System.DirectoryServices.AccountManagement.PrincipalSearcher groupSearcher = new System.DirectoryServices.AccountManagement.PrincipalSearcher(new System.DirectoryServices.AccountManagement.GroupPrincipal(this.getPrincipalContext())))
            {
                using (System.DirectoryServices.AccountManagement.PrincipalSearchResult<System.DirectoryServices.AccountManagement.Principal> groupResults = groupSearcher.FindAll())
                {
                    // Each result is cast to GroupPrincipal as it is enumerated, outside the
                    // per-group try block.
                    foreach (System.DirectoryServices.AccountManagement.GroupPrincipal g in groupResults)
                    {
                        if (g == null)
                        {
                            continue;
                        }
                        try
                        {
                            using (System.DirectoryServices.AccountManagement.PrincipalSearchResult<System.DirectoryServices.AccountManagement.Principal> memberSearcher = g.GetMembers())
                            {
                                List<string> memberNames = new List<string>();
                                foreach (System.DirectoryServices.AccountManagement.Principal m in memberSearcher)
                                {
                                    // In name mode, members of the machine's domain are written as
                                    // account@domain and all others by SAM account name.
                                    if (isReturnedBySid)
                                    {
                                        memberNames.Add(m.Sid.Value);
                                    }
                                    else
                                    {
                                        memberNames.Add(this.getMemberName(m));
                                    }
                                }
                                if (memberNames.Any())
                                {
                                    if (isReturnedBySid)
                                    {
                                        result.Add(g.Sid.Value, memberNames.ToArray());
                                    }
                                    else
                                    {
                                        result.Add(g.SamAccountName, memberNames.ToArray());
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Error("メンバを取得できなかったグループが存在します。グループ名：" + g.Name, e);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Group SID to member SIDs, well-known members included.
        /// </summary>
        public Dictionary<string, string[]> GetGroupMemberAllBySid()
        {
            return getGroupMemberAll(true);

        }

        /// <summary>
        /// Group account name to member names, well-known members included.
        /// </summary>
        public Dictionary<string, string[]> GetGroupMemberAllByName()
        { 
            return getGroupMemberAll(false);
        }

        private string getMemberName(System.DirectoryServices.AccountManagement.Principal member)
        {
            // The @domain suffix is added only when the machine is in a domain and the SID belongs
            // to that domain.
            if (ComputerInfo.IsDomain && this.isDomainSID(member.Sid.Value))
            {
                return this.getDomainMenberName(member);
            }
            else
            {
                return member.SamAccountName;
            }
        }

        /// <summary>
        /// ドメインのメンバ名を「アカウント名@ドメイン名」の形式で返します。
        /// </summary>
        /// <returns></returns>
        private string getDomainMenberName(System.DirectoryServices.AccountManagement.Principal member)
        {
            // Example: SAM name svc01 with domain name CORP gives svc01@CORP.
            return member.SamAccountName + "@" + ComputerInfo.DOMAIN_NAME;
        }


        /// <summary>
        /// group member dict を アカウント名変換
        /// </summary>
        public Dictionary<string, string[]> ConvertSID2Name(Dictionary<string, string[]> groupMembersDict, List<string[]> accounts)
        {
            // Turns a group SID to member SIDs dictionary, such as one from getGroupMember, into
            // group name to member names. accounts serves as the lookup table, with a SID at index
            // 0 and a name at index 1 of each entry. Example: group SID G with members L and D,
            // where L maps to "userL" and D is a domain SID for svc01, yields the name of G mapped
            // to ["userL", "svc01@CORP"].
            Dictionary<string, string[]> result = new Dictionary<string, string[]>();
            // Without an account table, the result is empty.
            if (accounts == null)
            {
                return result;
            }
            Dictionary<string, string> sid2NameDict = new Dictionary<string, string>();
            try
            {
                foreach (string[] account in accounts)
                {
                    // A duplicate SID, or an entry with fewer than two elements, aborts the whole
                    // conversion with a warning and an empty result.
                    sid2NameDict.Add(account[0], account[1]);
                }
            }
            catch (Exception e)
            {
                logger.Warn("アカウントテーブル作成が作成できませんでした。", e);
                return result;
            }
            foreach (KeyValuePair<string, string[]> groupSID2memberSIDsDict in groupMembersDict)
            {
                try
                {
                    List<string> memberNameList = new List<string>();
                    foreach (string memberSID in groupSID2memberSIDsDict.Value)
                    {
                        try
                        {
                            // Domain members are looked up in the domain by SID, opening a new
                            // domain context for each member. Well-known SIDs are looked up in the
                            // local machine context. All other SIDs must appear in the account
                            // table.
                            if (ComputerInfo.IsDomain && this.isDomainSID(memberSID))
                            {
                                //ドメイン対応
                                using (System.DirectoryServices.AccountManagement.PrincipalContext domainContext = getPrincipalContext(ComputerInfo.DOMAIN_NAME))
                                {
                                    using (System.DirectoryServices.AccountManagement.Principal domainUserPrincipalSearcher = System.DirectoryServices.AccountManagement.Principal.FindByIdentity(domainContext, System.DirectoryServices.AccountManagement.IdentityType.Sid, memberSID))
                                    {
                                        // If FindByIdentity finds nothing, the name helper fails
                                        // on null, and the generic catch below logs the failure
                                        // and skips the member.
                                        memberNameList.Add(getDomainMenberName(domainUserPrincipalSearcher));
                                    }
                                }
                            }
                            else
                            {
                                WinAccountController accountController = new WinAccountController();
                                // A local SID missing from the account table raises
                                // KeyNotFoundException; the inner generic catch logs it and moves
                                // on to the next member.
                                if (accountController.isWellKnownSID(memberSID))
                                {
                                    using (System.DirectoryServices.AccountManagement.Principal localUserPrincipalSearcher = System.DirectoryServices.AccountManagement.Principal.FindByIdentity(getPrincipalContext(), memberSID))
                                    {
                                        memberNameList.Add(localUserPrincipalSearcher.SamAccountName);
                                    }
                                }
                                else
                                {
                                    //ローカル
                                    memberNameList.Add(sid2NameDict[memberSID]);
                                }
                            }
                        }
                        catch (System.DirectoryServices.DirectoryServicesCOMException e)
                        {
                            // Logon-denied and not-authenticated errors each get their own
                            // warning; any other directory error is dropped without a log entry,
                            // and the member is skipped.
                            if (e.ExtendedError == (int)Win32API_ERROR.SEC_E_LOGON_DENIED)
                            {
                                logger.Warn("ログオンに失敗しました。", e);
                            }
                            if (e.ExtendedError == (int)Win32API_ERROR.ERROR_NOT_AUTHENTICATED)
                            {
                                logger.Warn("ユーザーが認証されていないため、要求された操作は実行されませんでした。", e);
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Warn("メンバ名取得に失敗しました。", e);
                        }
                    }
                    // The group's own SID must also be in the account table; otherwise
                    // KeyNotFoundException skips the whole group with a warning. Groups whose
                    // members all failed to resolve are omitted.
                    if (memberNameList.Any())
                    {
                        result.Add(sid2NameDict[groupSID2memberSIDsDict.Key], memberNameList.ToArray());
                    }
                }
                catch (KeyNotFoundException e)
                {
                    logger.Warn("グループ名が解決できませんでした。", e);
                }
                catch (Exception e)
                {
                    logger.Warn("予期しないエラーが発生しました。", e);
                }
            }
            return result;
        }

        /// <summary>
        /// ドメインに接続できるか
        /// </summary>
        /// <returns></returns>
        public bool connectDomainAccount(string address)
        {
            // Returns true only if a domain context and a user searcher can be created with the
            // stored credentials; the searcher is disposed at once because only the binding is
            // being tested.
            bool isConnect = true;
            System.DirectoryServices.AccountManagement.PrincipalSearcher groupSearcher = null;

            try
            {
                // ドメインが無い場合 ログオンに失敗しました。
                using (groupSearcher = new System.DirectoryServices.AccountManagement.PrincipalSearcher(new System.DirectoryServices.AccountManagement.UserPrincipal(getPrincipalContext(address))))
                { 
                }
            }
            catch (System.DirectoryServices.DirectoryServicesCOMException e)
            {
                // ユーザ名またはパスワードが間違っている場合
                logger.Error("対象アカウントでドメインに接続できませんでした。", userName, e);
                isConnect = false;
            }
            catch (Exception e)
            {
                // ドメインに接続できない場合
                logger.Error("ドメインに接続できませんでした。", e);
                // DomainConnectionException and InvalidOperationException from getPrincipalContext
                // also end up here, so they return false as well.
                isConnect = false;
            }
            return isConnect;
        }

        [Flags]
        public enum Win32API_ERROR
        {
            /// <summary>
            /// Matched against DirectoryServicesCOMException.ExtendedError in ConvertSID2Name.
            /// </summary>
            SEC_E_LOGON_DENIED = -2146893044,
            ERROR_NOT_AUTHENTICATED = 1244
        }

        /// <summary>
        /// Shared by all instances; it records the debug-gated group errors, the ConvertSID2Name
        /// warnings and the connection failures.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger();

        /// <summary>
        /// グループにメンバが存在するかどうか。
        /// </summary>
        /// <param name="groupname"></param>
        /// <param name="iValue"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public bool isGroupMemberExistDomain(string groupname, string iValue, string address)
        {
            // Finds the group by name on the local machine, then checks whether the member with
            // SID iValue from the domain at address belongs to it; a missing group returns false.
            using (System.DirectoryServices.AccountManagement.PrincipalContext context = this.getPrincipalContext())
            {
                System.DirectoryServices.AccountManagement.GroupPrincipal group = System.DirectoryServices.AccountManagement.GroupPrincipal.FindByIdentity(context, groupname);

                if (group == null) return false;

                using (System.DirectoryServices.AccountManagement.PrincipalContext domain = this.getPrincipalContext(address))
                {
                    try
                    {
                        return group.Members.Contains(domain, System.DirectoryServices.AccountManagement.IdentityType.Sid, iValue);
                    }
                    catch (System.DirectoryServices.AccountManagement.PrincipalOperationException e)
                    {
                        // This catch runs before the finally block disposes the group, so the
                        // member count can still be read for the message.
                        throw new InvalidOperationException(groupname + "グループのメンバーの検索でエラー メンバー数：" + group.Members.Count.ToString(), e);
                    }
                    finally
                    {
                        group.Dispose();
                    }
                }
            }
        }
    }
}
