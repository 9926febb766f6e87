/*
 * Creates the IPC remote object that launched app-server processes call back into, and binds each
 * of its events and delegate slots to a handler here. The handlers pass the work to the agent's
 * singleton jobs and to SettingManager. Most setting handlers read a setting, change it, save it
 * with saveSettingFile, and then notify the job it affects. One CancellationTokenSource is shared
 * by the MA login, logout and check calls. interrupt cancels that source and replaces it, so calls
 * made later get a live token. setMACheckDate and clearMACheckDate keep per-process dates on the
 * remote object.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Common;
using Bravolia.Audit;
using Common.license;
using Bravolia.Audit.Wcf;
using System.Threading.Tasks;
using AgentService.license;
using AgentService.job;
using AgentService.job.periodic;

namespace AgentService.wcf
{
    class AppRemoteObj
    {
        /// <summary>
        /// URI returned when the remote object is registered with IPCObjectManager.
        /// WcfPermanentManager passes its AbsoluteUri to each app-server process it starts, through
        /// the -u argument.
        /// </summary>
        public Uri AppIcpUri { get; private set; }
        AppSrvRemoteObject remote = null;
        /// <summary>
        /// Shared by updateMAData, deleteMAData, checkMAServer and updateMAStatus. interrupt
        /// replaces this instance, so each handler reads the field when it is called rather than
        /// keeping an old copy.
        /// </summary>
        private CancellationTokenSource tokenSource = null;

        public AppRemoteObj()
        {
            remote = new AppSrvRemoteObject();

            // Handlers attached with += go on events. Slots set with = hold a single delegate, and
            // a later assignment would replace the handler set here.
            remote.OnTableCtrl += new AppSrvRemoteObject.TableCtrlEventHandler(TableCtrl);
            remote.OnUpdateSetting += new AppSrvRemoteObject.UpdateSettingEventHandler(UpdateSetting);

            remote.OnGetLicenseRequestKey = GetLicenseRequestKey;
            remote.OnUpdateLicenseData = UpdateLicenseData;
            remote.OnGetLicenseData = GetLicenseData;
            remote.OnReloadLicenseData = ReloadLicenseData;
            remote.OnCallWarnObstacle += new AppSrvRemoteObject.CallWarnObstacleHandler(CallWarnObstacle);
            remote.OnAddMAData += new AppSrvRemoteObject.MADataHandler(addMAData);
            remote.OnUpdateMAData += new AppSrvRemoteObject.MADataHandler(updateMAData);
            remote.OnDeleteMAData += new AppSrvRemoteObject.MAServerIdListHandler(deleteMAData);
            remote.OnGetMAServerList += new AppSrvRemoteObject.GetMAServerListHandler(getAllMAServers);
            remote.OnGetMAServer += new AppSrvRemoteObject.GetMAServerHandler(getMAServer);
            remote.OnCheckMAServer = checkMAServer;
            remote.OnUpdateMAServerStatus = updateMAStatus;
            remote.OnSetMAProxy = setMAProxy;
            remote.OnGetMAProxy = getMAProxy;
            remote.OnGetRestorationTableList = getAllRestorationTables;
            // Bound directly to the DataRegisterBatch singleton, with no wrapper in this class.
            remote.OnForceRestoration = AgentService.job.DataRegisterBatch.getInstance().execRestortion;
            remote.OnReloadMAServerInfo += new AppSrvRemoteObject.ReloadMAServerInfoHandler(ReloadLocalMAServerInfo);
            remote.OnRestartEventSurveillantMonitor += new Action(RestartEventSurveillantMonitor);
            remote.OnControlCSVOutput += new AppSrvRemoteObject.ControlCSVOutputHandler(ControlCSVOutput);
            remote.OnIsRunningCSVOutput += new AppSrvRemoteObject.IsRunningCSVOutputHandler(IsRunningCSVOutput);

            // All handlers are attached before the object is registered, so a call that arrives
            // right after registration already finds them.
            AppIcpUri = IPCObjectManager.getServerInstance().setObject(remote);
            tokenSource = new CancellationTokenSource();

        }

        /// <summary>
        /// Static dispatcher that maps a control type to a job singleton. The AM variants use the
        /// monitoring-side methods or pass true. For example, RestoreCancelAM calls
        /// InterruptCurrent(type, number, true), and RestoreCancel passes false. A value not listed
        /// does nothing.
        /// </summary>
        public static void TableCtrl(AppSrvRemoteObject.TableCtrlType ctrl, EventLogTableBean table)
        {
            switch (ctrl)
            {
                case AppSrvRemoteObject.TableCtrlType.RestoreExec:
                    AgentService.job.RestoreTableBatch.getInstance().Set(table);
                    break;
                case AppSrvRemoteObject.TableCtrlType.RestoreCancel:
                    AgentService.job.RestoreTableBatch.getInstance().InterruptCurrent(table.table_type, table.table_number, false);
                    break;
                case AppSrvRemoteObject.TableCtrlType.DropTable:
                    AgentService.job.MaintenanceLogTable.deleteAuditDBTable(table);
                    break;
                case AppSrvRemoteObject.TableCtrlType.ForceArcExec:
                    AgentService.job.BackUpTableBatch.getInstance().Set(table, false);
                    break;
                case AppSrvRemoteObject.TableCtrlType.RestoreExecAM:
                    AgentService.job.RestoreTableBatch.getInstance().SetMonitoring(table);
                    break;
                case AppSrvRemoteObject.TableCtrlType.RestoreCancelAM:
                    AgentService.job.RestoreTableBatch.getInstance().InterruptCurrent(table.table_type, table.table_number, true);
                    break;
                case AppSrvRemoteObject.TableCtrlType.DropTableAM:
                    AgentService.job.MaintenanceLogTable.deleteMonitoringDBTable(table);
                    break;
                case AppSrvRemoteObject.TableCtrlType.ForceArcExecAM:
                    AgentService.job.BackUpTableBatch.getInstance().Set(table, true);
                    break;
                case AppSrvRemoteObject.TableCtrlType.CreatePGIndex:
                    AgentService.Restoration.CreatePgrnIndex.getInstance().Set(table);
                    break;
            }
        }
        /// <summary>
        /// Cancel runs first, and the finally block then disposes the old source and installs a new
        /// one. A fresh source is in place even if Cancel throws, for example when a registered
        /// callback fails. A checkMAServer call that is blocked in task.Wait receives
        /// OperationCanceledException.
        /// </summary>
        public void interrupt()
        {
            try
            {
                tokenSource.Cancel();
            }
            finally
            {
                tokenSource.Dispose();
                tokenSource = new CancellationTokenSource();

            }
        }

        /// <summary>
        /// Applies incoming settings onto the live AgentSetting, saves it, and restarts or notifies
        /// only the jobs whose values changed. Each block below compares the merged settingOld with
        /// copySettingOld.
        /// </summary>
        public void UpdateSetting(ServiceSetting setting)
        {

            SettingManager manager = SettingManager.getInstance();
            AgentSetting settingOld = manager.getSetting<AgentSetting>();
            // The snapshot must be taken before marge changes settingOld in place; without it, the
            // comparisons below would never see a change.
            AgentSetting copySettingOld = (AgentSetting)settingOld.copyObj();
            setting.marge(settingOld);

            //一時ディレクトリが変更後、過去保存した一時ディレクトリを削除する.
            if(copySettingOld.Basic.Tmp_Dir != settingOld.Basic.Tmp_Dir)
            {
                // Receives both the previous and the new temporary directory path.
                TmpDirHistoryManager.GetInstance().CreateNewTmpDir(copySettingOld.Basic.Tmp_Dir, settingOld.Basic.Tmp_Dir);
            }

            //ジョブ情報設定のみ利用する為、
            //エージェント全量をシリアライズ化するのは嫌なので、一時保存仕方、、、
            settingOld.Basic.EnableAutoArchive = copySettingOld.Basic.EnableAutoArchive;
            // These two flags are put back to their pre-merge values, so whatever the incoming
            // setting carried for them is not saved by this call.
            settingOld.Basic.EnableAutoCSVOut = copySettingOld.Basic.EnableAutoCSVOut;

            // Saved before any job is notified, so jobs that re-read settings see the new values.
            manager.saveSettingFile<AgentSetting>(settingOld);


            if (settingOld.Basic.DBRegDelayMode != copySettingOld.Basic.DBRegDelayMode)
            {
                AgentService.job.DataRegisterBatch.getInstance().setDelayTime(settingOld);
            }
            if (settingOld.ReportMail.reportMailSendingHour != copySettingOld.ReportMail.reportMailSendingHour ||
                settingOld.ReportMail.reportMailSendingMinute != copySettingOld.ReportMail.reportMailSendingMinute)
            {
                // A change to either the hour or the minute reschedules the report, and both
                // values are passed together.
                AgentService.job.periodic.DairyReport.getInstance().Change(settingOld.ReportMail.reportMailSendingHour, settingOld.ReportMail.reportMailSendingMinute);
            }
            if (settingOld.AttackDetectionSettingBean.job_interval != copySettingOld.AttackDetectionSettingBean.job_interval)
            {
                // Restarts detection with the first run one minute from now. The period is
                // job_interval minutes; for example, 15 gives 00:15:00. TimeSpan carries 60
                // minutes or more into hours, so 90 gives 01:30:00.
                AgentService.job.AttackDetection.getInstance().Change(DateTime.Now.AddMinutes(1), new TimeSpan(0, settingOld.AttackDetectionSettingBean.job_interval, 0));
            }
            if (copySettingOld.Basic.IndexType != settingOld.Basic.IndexType)
            {
                RestorationSetting restoreSetting = SettingManager.getInstance().getSetting<RestorationSetting>();
                // The ONLY_DROP status is saved before DropAllPgrn is notified, so the job reads
                // the new status when it runs.
                restoreSetting.RestorationStatusEnum = RestorationStatus.ONLY_DROP;
                SettingManager.getInstance().saveSettingFile<RestorationSetting>(restoreSetting);
                AgentService.Restoration.DropAllPgrn.getInstance().Notice();
            }

            if (!copySettingOld.Maintenance_Job_Start_HM.Equals(settingOld.Maintenance_Job_Start_HM))
            {
                AgentService.job.MaintenanceLogTable.getInstance().Stop();
                // Stop then Start so that the maintenance job picks up the new start time.
                AgentService.job.MaintenanceLogTable.getInstance().Start();
            }

            //自動アーカイブ停止
            if (!settingOld.Basic.Arc_Maintenance_Exec && copySettingOld.Basic.Arc_Maintenance_Exec)
            {
                // Runs only on a true-to-false transition and clears the TableBackup warnings.
                WarnObstacleManager warnManager = new WarnObstacleManager(WarnObstacleJobType.TableBackup);
                warnManager.delete();
            }
            //自動アーカイブ有効
            if (settingOld.Basic.Arc_Maintenance_Exec && !copySettingOld.Basic.Arc_Maintenance_Exec)
            {
                // Runs only on a false-to-true transition. The settings were already saved, so if
                // connecting the archive directory throws InvalidOperationException, the change
                // stays in effect.
                try
                {
                    FSSecurityUtil.driveConnect(settingOld.Basic.Arc_Dir, settingOld.Basic.Arc_Dir_NasUserName, settingOld.Basic.Arc_Dir_NasPassword);
                }
                catch (System.InvalidOperationException)
                {
                    //もう知らんぷり
                }
            }
            //CSV出力停止
            if (!settingOld.Basic.IsAutoCSVOutput && copySettingOld.Basic.IsAutoCSVOutput)
            {
                // On a true-to-false transition of automatic CSV output, clears the CSVOutput
                // warnings.
                WarnObstacleManager warnManager = new WarnObstacleManager(WarnObstacleJobType.CSVOutput);
                warnManager.delete();
            }
            //CSV出力開始
            if (settingOld.Basic.IsAutoCSVOutput && !copySettingOld.Basic.IsAutoCSVOutput)
            {
                try
                {
                    // A connect failure that throws InvalidOperationException is ignored, as in
                    // the archive case. The saved setting is kept.
                    FSSecurityUtil.driveConnect(settingOld.Basic.CSVOutputPath, settingOld.Basic.CSVOutputNasUserName, settingOld.Basic.CSVOutputNasPassword);
                }
                catch (System.InvalidOperationException)
                {
                    //もう知らんぷり
                }
            }
        }

        public string GetLicenseRequestKey(string license_code)
        {
            LicenseManager lm = LicenseManager.getInstance();
            return lm.getLicenseSignedRequestString(license_code);
        }

        /// <summary>
        /// Checks proceed in order: validate, then checkLapse against the current agent setting and
        /// the cached MA server data, then a status download for CONTINUANCE licenses. The file is
        /// saved last, so an exception at any earlier step leaves the stored license unchanged.
        /// After saving, the checker reloads and resets.
        /// </summary>
        public void UpdateLicenseData(byte[] license_data)
        {
            ReadOnlyLicenseManager rom = new ReadOnlyLicenseManager(license_data);
            rom.validate();
            LicenseInfoBean licenseInfo = rom.getLicenseInf<LicenseInfoBean>();

            SettingManager manager = SettingManager.getInstance();
            AgentSetting setting = manager.getSetting<AgentSetting>();
            MASetting settingMA = manager.getSetting<MASetting>();
            try
            {
                licenseInfo.checkLapse(setting, settingMA.getAllInfCacheData());
            }
            catch (InvalidLicenseException)
            {
                // The caller receives the license's lapse message in place of the original
                // exception message.
                throw new InvalidLicenseException(licenseInfo.getLapseMessage());
            }
            if (licenseInfo.EqualsType(LicenseManager.CONTINUANCE))
            {
                // Runs before saveLicenseFile, so if this download throws, nothing is saved.
                AgentService.job.periodic.LicenseChecker.getInstance().downloadStatusDat(licenseInfo.serial_number, licenseInfo.node_id);
            }
            LicenseManager licenseManager = LicenseManager.getInstance();
            licenseManager.saveLicenseFile(license_data);
            AgentService.job.periodic.LicenseChecker.getInstance().reloadLicense();
            AgentService.job.periodic.LicenseChecker.getInstance().reset();
        }

        /// <summary>
        /// Works on a copy, so checkLapse does not change the checker's Current object. An
        /// InvalidLicenseException is ignored, and a lapsed license is still returned rather than
        /// failing the call.
        /// </summary>
        public LicenseInfoBean GetLicenseData()
        {
            LicenseInfoBean result = LicenseChecker.getInstance().Current;

            SettingManager manager = SettingManager.getInstance();
            AgentSetting setting = manager.getSetting<AgentSetting>();
            MASetting settingMa = manager.getSetting<MASetting>();
            try
            {
                result = result.copyObj();
                result.checkLapse(setting,settingMa.getAllInfCacheData());
            }
            catch (InvalidLicenseException)
            {
            }
            return result;
        }
        /// <summary>
        /// Re-reads Current after the reload, so the CONTINUANCE check uses the newly loaded
        /// license.
        /// </summary>
        public void ReloadLicenseData()
        {
            LicenseChecker.getInstance().reloadLicense();
            LicenseInfoBean result = LicenseChecker.getInstance().Current;
            if (result.EqualsType(LicenseManager.CONTINUANCE))
            {
                AgentService.job.periodic.LicenseChecker.getInstance().downloadStatusDat(result.serial_number, result.node_id);
            }
        }

        /// <summary>
        /// Adds the warning code, or deletes it, passing an empty string as the second argument.
        /// </summary>
        public void CallWarnObstacle(WarnObstacleJobType type, int code, bool isAdd)
        {
            WarnObstacleManager manager = new WarnObstacleManager(type);
            if (isAdd)
            {
                manager.add(code);
            }
            else
            {
                manager.delete(code, "");
            }
        }

        public List<ManagedAgentServerInfo> addMAData(List<ManagedAgentServer> list)
        {
            SettingManager manager = SettingManager.getInstance();
            MASetting setting = manager.getSetting<MASetting>();
            List<ManagedAgentServerInfo> result = setting.add(list);
            manager.saveSettingFile<MASetting>(setting);
            // loginAll runs after saving, so it covers every configured server and not only the
            // added ones.
            MAConnect.getInstance().loginAll();
            return result;
        }
        public List<ManagedAgentServerInfo> updateMAData(List<ManagedAgentServer> list)
        {
            SettingManager manager = SettingManager.getInstance();
            MASetting setting = manager.getSetting<MASetting>();
            // Only the entries returned by update are logged in again, each with the shared token.
            List<ManagedAgentServerInfo> result = setting.update(list);
            manager.saveSettingFile<MASetting>(setting);

            foreach (ManagedAgentServerInfo sv in result)
            {
                MAConnect.getInstance().login(sv, tokenSource);
            }
            return result;
        }

        public void deleteMAData( List<string> list)
        {
            SettingManager manager = SettingManager.getInstance();
            MASetting setting = manager.getSetting<MASetting>();
            // Servers removed from the setting are logged out after the file is saved.
            List<ManagedAgentServer> result = setting.delete(list);
            manager.saveSettingFile<MASetting>(setting);

            foreach (ManagedAgentServer sv in result)
            {
                MAConnect.getInstance().logout(sv, tokenSource);
            }

        }

        /// <summary>
        /// Local server info with the license from GetLicenseData attached.
        /// WCFPermanentService.check returns this to the client.
        /// </summary>
        public ManagedAgentServerInfo getLocalServerInfo()
        {
            ManagedAgentServerInfo sv = MAConnect.getInstance().LoadLocalInfo();
            sv.setLicense(GetLicenseData());
            return sv;
        }
        public List<ManagedAgentServerInfo> getAllMAServers()
        {
            MASetting setting = SettingManager.getInstance().getSetting<MASetting>();
            return setting.getAllInfCacheData();
        }
        public ManagedAgentServerInfo getMAServer(string serverId)
        {
            // A null id selects the local server, with its license data attached.
            if (serverId == null)
                return getLocalServerInfo();
            else
            {
                MASetting setting = SettingManager.getInstance().getSetting<MASetting>();
                return setting.getCachedInf(serverId);
            }
        }

        /// <summary>
        /// Checks one MA server synchronously. With isUpdateCache, the cached info object is
        /// reused, so the check updates the cache entry in place. Otherwise a new DuringConnection
        /// info is built. The callback records an error, a null result as
        /// AccountNameOrPasswordInputMiss, or merges the returned info into svr. task.Wait uses the
        /// shared token, so interrupt ends the wait with OperationCanceledException.
        /// </summary>
        public ManagedAgentServerInfo checkMAServer(ManagedAgentServer server, bool isUpdateCache)
        {
            ManagedAgentServerInfo svr = null;
            MASetting setting = SettingManager.getInstance().getSetting<MASetting>();
            if (server.IsUseProxy)
            {
                // Servers that use a proxy get the proxy stored in MASetting, which may be null
                // after setMAProxy was given a blank server.
                server.Proxy = setting.Proxy;
            }
            if (isUpdateCache)
            {
                svr = setting.getCachedInf(server.ServerID);
            }
            if (svr == null)
            {
                svr = new ManagedAgentServerInfo(server, ManagedAgentServerStatus.DuringConnection);
            }

            AgentService.MA.MAPrmCtrl ctrl = new AgentService.MA.MAPrmCtrl(1);
            Task task = ctrl.check(server, null, (AgentService.MA.ManagedAgentServerInfo masvinf, Exception e) =>
            {
                if (e != null)
                {
                    svr.setServerErr(e);
                }
                else
                {
                    svr.ErrorMessage = null;
                    if (masvinf == null)
                    {
                        svr.ServerStatus = ManagedAgentServerStatus.AccountNameOrPasswordInputMiss;
                    }
                    else
                    {
                        // A server already in Disconnection keeps that status after a successful
                        // check; only other states become Connected.
                        if (svr.ServerStatus != ManagedAgentServerStatus.Disconnection) svr.ServerStatus = ManagedAgentServerStatus.Connected;

                        masvinf.mergeTo(svr);
                    }
                }
            },tokenSource.Token
            );
            task.Wait(tokenSource.Token);
            return svr;
        }

        /// <summary>
        /// Applies a status change to a cached server. An unknown id is ignored. A server in
        /// Disconnection only accepts DuringConnection, so a disconnected server leaves that state
        /// only by reconnecting. Connected to Disconnection logs out, and DuringConnection logs in.
        /// The new status is stored after those calls.
        /// </summary>
        public void updateMAStatus(string serverId, ManagedAgentServerStatus status)
        {

            MASetting setting = SettingManager.getInstance().getSetting<MASetting>();
            ManagedAgentServerInfo svr = setting.getCachedInf(serverId);
            if (svr == null || (svr.ServerStatus == ManagedAgentServerStatus.Disconnection && status != ManagedAgentServerStatus.DuringConnection))
            {

            }
            else
            {
                if (svr.ServerStatus == ManagedAgentServerStatus.Connected && status == ManagedAgentServerStatus.Disconnection)
                {
                    MAConnect.getInstance().logout(svr.getData(),tokenSource);
                }
                if (status == ManagedAgentServerStatus.DuringConnection)
                {
                    MAConnect.getInstance().login(svr, tokenSource);
                }
                svr.ServerStatus = status;
            }
        }

        public void setMAProxy(ProxySetting proxy)
        {
            MASetting setting = SettingManager.getInstance().getSetting<MASetting>();
            // A null, empty or whitespace server name clears the proxy instead of storing it.
            if (string.IsNullOrWhiteSpace(proxy.Server))
            {
                setting.Proxy = null;
            }
            else
            {
                setting.Proxy = proxy;
            }
            SettingManager.getInstance().saveSettingFile<MASetting>(setting);
        }
        public ProxySetting getMAProxy()
        {
            MASetting setting = SettingManager.getInstance().getSetting<MASetting>();
            return setting.Proxy;
        }


        /// <summary>
        /// Records when a process was last checked. WCFPermanentService.check calls this, and
        /// closeApp clears the entry through clearMACheckDate.
        /// </summary>
        public void setMACheckDate(int pid,DateTime d)
        {
            remote.lastCheckedDate[pid] = d;
        }
        public void clearMACheckDate(int pid)
        {
            remote.lastCheckedDate.Remove(pid);
        }

        public List<RestorationTable> getAllRestorationTables()
        {
            RestorationSetting setting = SettingManager.getInstance().getSetting<RestorationSetting>();
            return setting.PgrnDropTables;
        }

        /// <summary>
        /// A blank id returns the local info without the license that getMAServer(null) attaches.
        /// Any other id re-checks the cached server and updates its cache entry.
        /// </summary>
        public ManagedAgentServerInfo ReloadLocalMAServerInfo(string serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId))
            {
                return MAConnect.getInstance().LoadLocalInfo();
            }
            else
            {
                return checkMAServer(getMAServer(serverId).getData(),true);
            }
        }

        /// <summary>
        /// 再起動称号監視を再起動する。
        /// </summary>
        public void RestartEventSurveillantMonitor()
        {
            AccumulateEventlog.getInstance().ProcessMonitor.Restart();
        }

        /// <summary>
        /// RUN notifies the CSV job and CANCEL cancels it. Any other command is ignored.
        /// </summary>
        public void ControlCSVOutput(AppSrvRemoteObject.ControlCSVOutputCommand command)
        {
            ExtracteCSV ec = ExtracteCSV.getInstance();
            if (command == AppSrvRemoteObject.ControlCSVOutputCommand.RUN)
            {
                ec.Notice();
                return;
            }
            if (command == AppSrvRemoteObject.ControlCSVOutputCommand.CANCEL)
            {
                ec.Cancel();
                return;
            }
        }

        public bool IsRunningCSVOutput()
        {
            return ExtracteCSV.getInstance().IsRnning;
        }

    }
}
