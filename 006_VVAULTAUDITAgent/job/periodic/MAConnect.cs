/*
 * Runs a periodic check of every managed agent server in the cached server list and keeps login,
 * status and license-overlap state on each cached entry. Start builds the controller mpctrl,
 * resets the managed-server setting cache and schedules exec through TimerBase. Each exec run
 * loads the license, refreshes the local server summary through LoadLocalInfo, dispatches one
 * asynchronous check per non-disconnected server and waits for them all. It then walks the list in
 * creation-date order through IgnoreOverlapLicense, so that of two servers sharing a license code
 * the later-created one is logged out. login and logout use the same mpctrl, and lockobj
 * serializes overlap checks against the session update in login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Common;
using System.Threading.Tasks;
using AgentService.MA;
using System.Diagnostics;
using AgentService.license;
using AgentService.wcf;
using ManagedAgentServerInfo = Bravolia.Audit.ManagedAgentServerInfo;
using ManagedAgentServerStatus = Bravolia.Audit.ManagedAgentServerStatus;
using AppSrvAccessInfo = AgentService.MA.AppSrvAccessInfo;

namespace AgentService.job.periodic
{
    /// <summary>
    /// 管理対象サーバのログイン状態、監視状態、NextCursor、アクセス権数のチェックを行います。<br/>
    /// チェック内容は管理対象サーバの状態取得に応じて更新されます。<br/>
    /// 有効なライセンス情報がない場合や、管理対象サーバリストがない場合はチェックを中断します。
    /// シングルトンオブジェクトのため、staticメンバ変数「instance」をインスタンスとして扱います。
    /// </summary>
    class MAConnect : TimerBase
    {
        /// <summary>
        /// ログ
        /// </summary>
        private static ILogger logger = LogManager.GetLogger();

        /// <summary>
        ///ロック用オブジェクト
        /// </summary>
        private static object lockobj = new object();

        /// <summary>
        /// ローカルサーバ情報
        /// </summary>
        public ManagedAgentServerInfo LocalInf { get; private set; }

        /// <summary>
        /// ManagedAgentServer制御クラス
        /// </summary>
        private MAPrmCtrl mpctrl = null;

        /// <summary>
        /// 「開始」と「終了」のトークンソース<br/>
        /// 開始時に再生成されます
        /// </summary>
        private CancellationTokenSource execTokenSource = new CancellationTokenSource();

        /// <summary>
        /// 「ログイン」と「ログアウト」用トークンソース<br/>
        /// 処理中の実行を中断する際に使用し、中断します
        /// </summary>
        private CancellationTokenSource loginoutTokenSource = new CancellationTokenSource();

        /// <summary>
        /// プライベートコンストラクタ
        /// </summary>
        private MAConnect() : base()
        {
            // The local entry starts as Connected with this machine's name and the running
            // version; LoadLocalInfo and exec later write license data, dates and counters into
            // this same object rather than replacing it.
            LocalInf = new ManagedAgentServerInfo()
            {
                ServerName = System.Environment.MachineName,
                ServerStatus = ManagedAgentServerStatus.Connected,
                ServerVersion = Common.Utility.getCurrentVersion()
            };
        }

        /// <summary>
        /// Singleton holder, created on the first getInstance call.
        /// </summary>
        private static MAConnect instance = null;

        /// <summary>
        /// インスタンスを返します。<br/>
        /// TimerBaseでインスタンスの生成が行われていなければ無条件で生成されます
        /// </summary>
        /// <returns>MAConnectインスタンス</returns>
        public static MAConnect getInstance()
        {
            if (MAConnect.instance == null) MAConnect.instance = new MAConnect();

            return MAConnect.instance;
        }

        /// <summary>
        /// 実行を開始します
        /// </summary>
        public void Start()
        {
            SettingManager sm = SettingManager.getInstance();
            AgentSetting setting = sm.getSetting<AgentSetting>();

            // mpctrl is rebuilt on each Start with the configured thread count; exec, login and
            // logout all call into it, so they depend on Start having run first.
            mpctrl = new MAPrmCtrl(setting.MACheck_Thread_Num);

            //vvault.ves クリア
            MASetting allsetting = sm.getSetting<MASetting>();
            // Resets the managed-server setting cache before the first scheduled run.
            allsetting.ResetCache();

            // The first run is one second after Start.
            DateTime firstdate = DateTime.Now.AddSeconds(1);

            // The interval setting is cast to int and passed as the minutes argument of
            // TimeSpan(hours, minutes, seconds); for example, 5 gives a five-minute period.
            base.Start(firstdate, new TimeSpan(0, 0, (int)setting.MACheck_Exec_Interval_M, 0));

            logger.Info("MACheck Start:" + firstdate.ToString("o"));
        }

        /// <summary>
        /// 実行を終了します
        /// </summary>
        public override void Stop()
        {
            // Stopping the timer prevents new runs; checks and logins that were already dispatched
            // keep going until the token sources below are cancelled.
            base.Stop();

            //ログインチェック中にMAConnectが停止されてもチェックを継続するマルチスレッドを実行しているため、ここでトークンソースをキャンセルする
            try
            {
                execTokenSource.Cancel();
            }
            catch (Exception)
            {
                //トークン未設定は無視する
            }finally
            {
                //disposeを通さないと再レジストされない
                if (execTokenSource != null) execTokenSource.Dispose();
                // A fresh source replaces the disposed one, so later reads of
                // execTokenSource.Token do not throw ObjectDisposedException.
                execTokenSource = new CancellationTokenSource();
            }

            //以下、ログイン・ログアウトの起動と終了についてトークン処理
            try
            {
                // Applies the same cancel, dispose and recreate sequence to the source used by
                // loginAll and logoutAll.
                loginoutTokenSource.Cancel();
            }
            catch (Exception)
            {
                //トークン未設定は無視する
            }
            finally
            {
                if (loginoutTokenSource != null) loginoutTokenSource.Dispose();
                loginoutTokenSource = new CancellationTokenSource();
            }
        }


        /// <summary>
        /// 自サーバ情報取得
        /// </summary>
        /// <returns>自サーバ情報</returns>
        public ManagedAgentServerInfo LoadLocalInfo()
        {
            // The database manager is disposed when the block ends, after every counter below has
            // been read.
            using (AuditDBManager mgr = new AuditDBManager())
            {
                bool isSeracheableRangeMissing = false;
                // The out flag reports whether the searchable range has a gap; it is stored only
                // when at least one effective table is returned.
                List<EventLogTableBean> list = EventLogUtil.AbstractionEffectiveTable(mgr.getAllActiveEventTable(typeof(ShareContentAccess).FullName), out isSeracheableRangeMissing);
                // With no tables, the searchable dates and the gap flag keep whatever values
                // LocalInf already held.
                if (list.Count > 0)
                {
                    // The first table's start and the last table's end give the searchable span,
                    // which relies on the list being in chronological order.
                    LocalInf.SearchableStartDate = list[0].start_date;
                    LocalInf.LatestEndDate = list[list.Count() - 1].end_date;
                    LocalInf.IsSearchableRangeMissing = isSeracheableRangeMissing;
                }

                LocalInf.setWarnErrNums(mgr.getWarnObstacleCount());

                // Detection counts taken over the DETECT_HOUR window and the install day of week
                // are summed into a single total before being stored as DetectionNumber.
                LocalInf.SetDisplayNumber(mgr.getMonitoringDetectCount(
                    new TimeSpan(Common.AccessMonitoringUtil.DETECT_HOUR, 0, 0)
                    , (DayOfWeek)SettingManager.getInstance().getSetting<AgentSetting>().Install_DOW
                ).Values.Sum()
                    , (info, num) => info.DetectionNumber = num);

                // Each SetDisplayNumber call passes a setter lambda that chooses which counter on
                // the info object receives the value.
                LocalInf.SetDisplayNumber(mgr.getAttackDetectionOccurCount()
                    , (info, num) => info.AttackNumber = num);

                LocalInf.SetDisplayNumber(mgr.getAttackDetectionLogCount(100)
                        , (info, num) => info.AttackLogNumber = num);

                LocalInf.SetDisplayNumber(mgr.getAttackDetectionBlockStatusCount(AttackDetectionBlockStatus.Block)
                        , (info, num) => info.AttackBlockNumber = num);

                LocalInf.SetDisplayNumber(mgr.getAttackDetectionBlockStatusCount(AttackDetectionBlockStatus.BlockFailure)
                        , (info, num) => info.AttackBlockFailureNumber = num);

                // Copies the status of the event log accumulation process monitor so that readers
                // of LocalInf see it alongside the counters.
                LocalInf.EventSurveillantMonitorStatus = AccumulateEventlog.getInstance().ProcessMonitor.Status;
            }

            // Returns the shared LocalInf object itself, the same instance that exec and
            // IgnoreOverlapLicense read.
            return LocalInf;
        }



        /// <summary>
        /// チェック実行メソッド
        /// </summary>
        /// <param name="state">TimerCallback汎用引数</param>
        protected override void exec(object state)
        {
            // Creates new token sources for this run; the check callbacks and re-logins dispatched
            // below take their tokens from these.
            execTokenSource = new CancellationTokenSource();
            loginoutTokenSource = new CancellationTokenSource();

            SettingManager sm = SettingManager.getInstance();
            AgentSetting setting = sm.getSetting<AgentSetting>();

            MASetting allinf = sm.getSetting<MASetting>();

            //ライセンスを確認
            LicenseManager lm = LicenseManager.getInstance();
            
            try
            {
                LicenseInfoBean licBean = lm.getLicenseInf<LicenseInfoBean>();
                try
                {
                    // Any failure of the lapse check is swallowed, so licBean.isLapse decides
                    // whether checking continues, whatever state the call left it in.
                    licBean.checkLapse(setting, allinf.getAllInfCacheData());
                }
                catch (Exception)
                {
                }
                // The license and the local summary are refreshed even when the license has
                // lapsed, so the local entry stays current while the remote checks are skipped.
                LocalInf.setLicense(licBean);
                LoadLocalInfo();

                if (licBean.isLapse)
                {
                    logger.Debug("ライセンス失効中に付き、管理対象サーバチェックを行いません");
                    return;                
                }

                List<ManagedAgentServerInfo> svrlist = allinf.getAllInfCacheData();

                //ログイン用パーマネントマネージャからログイン状態を確認する
                WcfPermanentManager wpm = WcfPermanentManager.getInstance();
                // This value is read once per run, and every check callback in this run uses this
                // snapshot to decide whether to log in again.
                bool IsLoginUserExist = wpm.IsLoginUserExist;

                List<Task> chkedTask = new List<Task>(svrlist.Count());

                foreach (var svr in svrlist)
                {
                    // If checkInterrupt raises InterupptException, the loop stops and the handler
                    // below logs the interruption.
                    base.checkInterrupt();

                    logger.DebugFormat("ServerName:{0}, ServerStatus:{1}", svr.ServerName, svr.ServerStatus);

                    // Servers marked Disconnection, for example after a license overlap, are not
                    // contacted.
                    if (svr.ServerStatus == ManagedAgentServerStatus.Disconnection)
                    {
                        continue;
                    }

                    // Each server is checked asynchronously with the license serial number. The
                    // callback writes into the cached svr entry, so the results land in the shared
                    // list itself.
                    Task ret = mpctrl.check(svr.getData(), licBean.serial_number, (AgentService.MA.ManagedAgentServerInfo masvinf, Exception exp) =>
                    {
                        if (exp != null)
                        {
                            logger.Error("管理対象サーバへのアクセスに失敗：" + svr.ServerID, exp);
                            svr.setServerErr(exp);
                        }
                        else
                        {
                            svr.ErrorMessage = null;
                            //masvinfがnullならAuditManagerからのレスポンスがなかったということ
                            if (masvinf == null)
                            {
                                // A null result with no exception is treated as a rejected account
                                // name or password.
                                svr.ServerStatus = ManagedAgentServerStatus.AccountNameOrPasswordInputMiss;
                                logger.WarnFormat("サーバ【{0}】にログイン出来ませんでした。ユーザ名又はパスワードが間違っています。", svr.ServerID, svr.getData().SessionID);
                            }
                            else
                            {
                                svr.ServerStatus = ManagedAgentServerStatus.Connected;
                                // Fields from the remote reply are merged into the cached entry
                                // before the session test below reads it.
                                masvinf.mergeTo(svr);
                                //ManagedAgentServerにログインユーザーが存在して、
                                //（
                                //  対象マシンのステータス上ログインしていない（-1）or
                                //ログインしていない（check中にセッションが切断された）
                                //）場合
                                if (IsLoginUserExist && (svr.getData().SessionID == -1 || !masvinf.IsLogin))
                                {
                                    //中断されたら再ログインはしない
                                    try
                                    {
                                        base.checkInterrupt();
                                    }
                                    catch (Exception) { return; }
                                    logger.WarnFormat("サーバ【{0}】のセッション[{1}]が閉じているので再ログインします。", svr.ServerID, svr.getData().SessionID);
                                    // The re-login uses execTokenSource, so Stop can cancel it
                                    // together with the rest of this run.
                                    this.login(svr, execTokenSource);
                                }
                            }

                        }
                    }, execTokenSource.Token);

                    chkedTask.Add(ret);
                }

                // Blocks until every check task finishes. Cancelling execTokenSource makes WaitAll
                // throw OperationCanceledException, which ends up in the general handler.
                Task.WaitAll(chkedTask.ToArray(), execTokenSource.Token);

                logger.Debug("【MA接続チェック】完了しました：" + chkedTask.Count);

                // Sorting by creation date and passing each index means every server is compared
                // only with later entries, so each pair is examined once. For example, with A
                // (oldest), B and C where A and C share a code, index 0 compares A with B and C
                // and disconnects C.
                List<ManagedAgentServerInfo> svrlistCDate = new List<ManagedAgentServerInfo>(svrlist.OrderBy(cd => cd.getData().CreateDate));
                for (int i = 0; i < svrlistCDate.Count; i++)
                {
                    var chkInf = svrlistCDate[i];

                    IgnoreOverlapLicense(chkInf, svrlistCDate, i);
                }

            }
            catch (ObjectDisposedException )
            {
                //トークンを破棄しているので、発行元のTimerBase.exec が ObjectDisposedException をキャッチするが、全文中に実装しておく
                logger.Warn("【MA接続チェック】処理を中断しました");
            }
            catch (InterupptException )
            {
                logger.Warn("【MA接続チェック】処理を中断しました");
            }
            catch(Exception e)
            {
                logger.Error("予期しないエラー", e);
            }
        }

        /// <summary>
        /// 接続先となる管理対象サーバリストからライセンスの重複する管理対象サーバを切断する
        /// </summary>
        /// <param name="chkInf">比較する管理対象サーバ</param>
        public void IgnoreOverlapLicense(ManagedAgentServerInfo chkInf)
        {
            SettingManager sm = SettingManager.getInstance();
            MASetting allinf = sm.getSetting<MASetting>();
            List<ManagedAgentServerInfo> svrlist = allinf.getAllInfCacheData();

            IgnoreOverlapLicense(chkInf
                , new List<ManagedAgentServerInfo>(svrlist.OrderBy(cd => cd.getData().CreateDate))
                , -1);
        }

        /// <summary>
        /// 接続先となる管理対象サーバリストからライセンスの重複する管理対象サーバを切断する
        /// </summary>
        /// <param name="chkInf">比較する管理対象サーバ</param>
        /// <param name="svrlistCDate">作成日の昇順で予めソートされた管理対象サーバリスト</param>
        /// <param name="startIndex">比較するインデックス（管理対象サーバリストが作成日の昇順でソートされていること）</param>
        public void IgnoreOverlapLicense(ManagedAgentServerInfo chkInf, List<ManagedAgentServerInfo> svrlistCDate, int startIndex)
        {
            // Any index below -1 is clamped, so the loop below starts at index 0 at the earliest.
            if (startIndex < -1) startIndex = -1;

            //アクセス権数のチェック対象になるものだけ
            lock (lockobj)
            {
                // Servers whose LicenseType is zero or negative take no part in the comparison.
                // The status test that follows relies on the enum ordering, since every status
                // from NotFound upward counts as not logged in.
                if (!(chkInf.LicenseType > 0)) return;
                //ログインしていないものは比較しない
                if (chkInf.ServerStatus >= ManagedAgentServerStatus.NotFound
                    || chkInf.ServerStatus == ManagedAgentServerStatus.Disconnection
                    ) return;

                //ローカルサーバと比較
                if (LocalInf.LicenseCode.Equals(chkInf.LicenseCode))
                {
                    // A remote server that uses the local server's license code is always the one
                    // disconnected, whatever its creation date.
                    logger.WarnFormat("{0}をライセンス重複により強制ログアウトにします。(管理サーバ)", chkInf.ServerName);
                    // The logout uses execTokenSource, so Stop cancels it along with the current
                    // check run.
                    logout(chkInf.getData(), execTokenSource);
                    chkInf.ServerStatus = ManagedAgentServerStatus.Disconnection;
                    chkInf.IsLicenseOverlap = true;
                }

                // Starting at startIndex + 1 skips entries already compared as chkInf earlier; -1
                // compares against the whole list.
                for (int i = startIndex + 1; i < svrlistCDate.Count; i++)
                {
                    // Entries that are not logged in, and chkInf itself (matched by ServerID), are
                    // skipped.
                    var x = svrlistCDate[i];
                    //ログインしていないものは比較しない
                    if (x.ServerStatus >= ManagedAgentServerStatus.NotFound
                        || x.ServerStatus == ManagedAgentServerStatus.Disconnection
                        || chkInf.ServerID.Equals(x.ServerID)
                        ) continue;

                    if (chkInf.LicenseCode.Equals(x.LicenseCode))
                    {
                        // The later-created server of the pair is disconnected, and on equal dates
                        // x is chosen. For example, if chkInf was created on day 1 and x on day 3,
                        // x is logged out.
                        ManagedAgentServerInfo loosenInf = chkInf.getData().CreateDate > x.getData().CreateDate ? chkInf : x;
                        logger.WarnFormat("{0}をライセンス重複により強制ログアウトにします。(接続先サーバ間)", loosenInf.ServerName);
                        logout(loosenInf.getData(), execTokenSource);
                        // Marking the server Disconnection makes later loop iterations, later exec
                        // runs and login skip it.
                        loosenInf.ServerStatus = ManagedAgentServerStatus.Disconnection;
                        loosenInf.IsLicenseOverlap = true;
                    }
                }
            }
        }

        /// <summary>
        /// MASetting中の全ての管理対象に対しログイン処理を行います。
        /// </summary>
        public void loginAll()
        {
            SettingManager sm = SettingManager.getInstance();
            MASetting masetting = sm.getSetting<MASetting>();

            // Each attempt uses loginoutTokenSource, so Stop can cancel logins started here.
            foreach (ManagedAgentServerInfo inf in masetting.getAllInfCacheData())
            {
                // Only entries whose session data reports not logged in are attempted.
                if (!inf.getData().IsLogined)
                {
                    this.login(inf, loginoutTokenSource);
                }
            }
        }

        /// <summary>
        /// 管理対象サーバにログイン処理を行います。<br/>
        /// ManagedAgentServerInfo中のManagedAgentServerを参照してください。<br/>
        /// SessionIDが無効（負の数）以外またはIsLoginがTrueの場合は、ログインの試行は行われません。<br/>
        /// ログイン処理行われ、SessionIDを格納します。<br/>
        /// ログインユーザでログインが失敗した場合、IsLoginにfalseを格納します。<br/>
        /// その他の場合はSessionIDとIsLoginに何も格納しません。
        /// </summary>
        /// <param name="serverInf">管理対象サーバ情報</param>
        /// <param name="tokenSource">対象処理の中断用トークンソース</param>
        public void login(ManagedAgentServerInfo serverInf, CancellationTokenSource tokenSource)
        {
            // Disconnected servers, including those cut off for a license overlap, are not logged
            // in here.
            if (serverInf.ServerStatus == ManagedAgentServerStatus.Disconnection) return;

            // Clearing the flag before the attempt lets IgnoreOverlapLicense set it again if the
            // duplicate license still exists.
            serverInf.IsLicenseOverlap = false;

            // The callback runs when the remote login completes; an exception, a null reply and a
            // reply are the three outcomes handled below.
            mpctrl.login(serverInf.getData(), (AppSrvAccessInfo masvinf, Exception exp) =>
            {
                if (exp != null)
                {
                    logger.Error("ログイン失敗：" + serverInf.ServerID, exp);
                    serverInf.setServerErr(exp);
                }
                else
                {
                    //ログイン成功
                    if (masvinf != null)
                    {
                        // Only the major and minor numbers are compared. For example, remote 3.2
                        // against local 3.1 aborts the login, while remote 3.1.5 against local
                        // 3.1.0 passes.
                        int[] localVer = Common.Utility.getCurrentVersion();
                        //掻い摘んでメジャー.マイナーを取得
                        if (masvinf.Version[0] != localVer[0] || (masvinf.Version[0] == localVer[0] && masvinf.Version[1] != localVer[1]))
                        {
                            logger.WarnFormat("対象サーバのバージョンが{0}.{1}のためログインを中止します", localVer[0], localVer[1]);

                            // The session ID and one-time password are stored first, so the logout
                            // call below receives the session that was just opened.
                            serverInf.getData().OneTimePassWd = masvinf.Onetime_Passwd;
                            serverInf.getData().SessionID = masvinf.Id;
                            mpctrl.logout(serverInf.getData(), null, tokenSource.Token);
                            // Returning here skips the ErrorMessage reset at the end of the
                            // callback.
                            serverInf.ServerStatus = ManagedAgentServerStatus.NotSupportAgentVersion;

                            return;
                        }

                        // IgnoreOverlapLicense takes the same lock, so this session update and
                        // license fetch do not interleave with an overlap check.
                        lock (lockobj)
                        {
                            logger.InfoFormat("ログイン成功：{0}[{1}]", serverInf.ServerName, masvinf.Id);
                            serverInf.getData().OneTimePassWd = masvinf.Onetime_Passwd;
                            serverInf.getData().SessionID = masvinf.Id;

                            // Without a license code, the overlap check cannot compare this
                            // server, so its details are fetched first using the local license
                            // code.
                            if (string.IsNullOrEmpty(serverInf.LicenseCode))
                            {
                                //ログイン後に情報取得を開始
                                Task chk2Task = mpctrl.check(serverInf.getData(), LocalInf.LicenseCode,
                                                   (AgentService.MA.ManagedAgentServerInfo chmasvinf, Exception che) =>
                                                   {
                                                       if (che != null)
                                                       {
                                                           serverInf.setServerErr(che);
                                                           logger.Error("ログイン後対象情報取得失敗", che);
                                                       }
                                                       else if (chmasvinf != null)
                                                       {
                                                           chmasvinf.mergeTo(serverInf);
                                                       }
                                                   }, tokenSource.Token);

                                //ライセンスが確定されないとIgnoreOverrapLicenseが機能しないのでライセンス情報を取得するまで状態をキープする
                                chk2Task.Wait(tokenSource.Token);
                            }

                            // Connected is set once the session is stored and any license fetch
                            // has finished.
                            serverInf.ServerStatus = ManagedAgentServerStatus.Connected;
                        }

                        // Called after the lock is released. The overload re-reads and re-sorts
                        // the cached list and compares this server against every entry from index
                        // 0.
                        IgnoreOverlapLicense(serverInf);
                    }
                    else
                    {
                        logger.Info("ログイン失敗（アカウント）：" + serverInf.ServerID);
                        // A null reply without an exception means the account was rejected.
                        serverInf.ServerStatus = ManagedAgentServerStatus.AccountNameOrPasswordInputMiss;
                    }
                    // Reached for both successful and rejected logins; the version-mismatch path
                    // returns before this line.
                    serverInf.ErrorMessage = null;
                }
            }, tokenSource.Token);

        }

        /// <summary>
        /// 全ての管理対象に対しログアウト処理を行います。
        /// </summary>
        public void logoutAll()
        {
            SettingManager sm = SettingManager.getInstance();
            MASetting masetting = sm.getSetting<MASetting>();

            foreach (ManagedAgentServerInfo inf in masetting.getAllInfCacheData())
            {
                // logout itself skips entries that are not logged in, so every cached entry can be
                // passed here.
                logout(inf.getData(), loginoutTokenSource);
            }
        }

        /// <summary>
        /// 管理対象サーバにログアウト処理を行います。<br/>
        /// ManagedAgentServer中のManagedAgentServerを参照してください。<br/>
        /// </summary>
        /// <param name="server">管理対象サーバ情報</param>
        /// <param name="tokenSource">対象処理の中断用トークンソース</param>
        public void logout(ManagedAgentServer server, CancellationTokenSource tokenSource)
        {
            // Entries without a session are left untouched and no remote call is made.
            if (!server.IsLogined)
            {
                return;
            }

            //ログアウトが失敗してもセッションオブジェクトが解放されないのみで運用に影響がないため無視する
            mpctrl.logout(server, (Exception e) =>
            {
                logger.Error("ログアウト失敗：" + server.ServerID, e);
            }, tokenSource.Token);

            // The entry is marked logged out after the request is dispatched; failures passed to
            // the callback above do not change this.
            server.setLogout();
        }

    }
}
