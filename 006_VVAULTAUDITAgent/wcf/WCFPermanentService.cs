/*
 * Hosts the WCF login operations that a viewer calls before the agent starts an app-server process
 * for it. login2 rejects clients while the index drop job runs, clients whose major or minor
 * version differs from the agent's, and older clients after all indexes were dropped. It then
 * checks the Windows account and has WcfPermanentManager launch the process. check verifies the
 * account and returns the local server info, refreshing the check date of a logged-in process. The
 * old login always faults.
 */
using System;
using System.ServiceModel;
using Common;
using Common.wcf;
using Microsoft.Win32;
using System.Net.Sockets;
using Bravolia.Audit;

namespace AgentService.wcf
{
    [ServiceBehavior(Namespace = "wcf")]
    class WCFPermanentService : LoginCtrl
    {
        private static readonly ILogger logger = LogManager.GetLogger();

        private static int[] currentVer = Utility.getCurrentVersion();
        private static string currentVerStr = string.Format("{0}.{1}.{2}.{3}", currentVer[0], currentVer[1], currentVer[2], currentVer[3]);
        private static string ltVerStr = string.Format("{0}.{1}", currentVer[0],  currentVer[1]);
        private static string gtVerStr = string.Format("{0}.{1}", currentVer[0], currentVer[1] + 1);

        [WCFMethod("LI01")]
        public AppSrvAccessInfo login(string user_name, string passwd)
        {
          // Always faults with code 01, which tells the viewer its version is too old to connect.
          throw ErrorInfo.createFault("01", "ビューアーのバージョンが古いため、このエージェントに接続できません。");
        }

        [WCFMethod("LI02")]
        public void logout(AppSrvAccessInfo appInf)
        {
            // Never faults back to the client. closeApp returns null when the pid or one-time
            // password does not match or the process is gone, and unexpected errors are only
            // logged.
            try
            {
                string user = WcfPermanentManager.getInstance().closeApp(appInf);
                if (user != null)
                    logger.DebugFormat("{0}がログアウトしました[{1}]", user, appInf.Id);
                else
                    logger.DebugFormat("ログアウト対象のプロセスは既に終了しています[{0}]", appInf.Id);
            }
            catch (Exception ex)
            {
                logger.Warn("ログアウト処理で予期しないエラー:" + appInf.Id.ToString(), ex);
            }
        }
        [WCFMethod("LI03")]
        public string getVersion()
        {
            return currentVerStr;
        }
        [WCFMethod("LI11")]
        public AppSrvAccessInfo login2(string user_name, string passwd, int[] clientVer)
        {
          // The major version is compared first, then the minor; build and revision are not
          // compared here. With agent 3.2.x, client 3.1.9 gets fault 02 and client 4.0 gets fault
          // 03. clientVer needs at least two elements.
          if (AgentService.Restoration.DropAllPgrn.IsDuaringJob) throw ErrorInfo.createFault("RI", AgentService.Restoration.DropAllPgrn.Message);
          if (null == clientVer) throw ErrorInfo.createFault("01", "クライアントバージョンを指定して下さい");
          if (clientVer[0] < currentVer[0]) throw ErrorInfo.createFault("02", string.Format("バージョン{0}未満のクライアントからは接続できません",ltVerStr));
          if (clientVer[0] > currentVer[0]) throw ErrorInfo.createFault("03", string.Format("バージョン{0}以上のクライアントからは接続できません",gtVerStr));
          if (clientVer[1] < currentVer[1]) throw ErrorInfo.createFault("02", string.Format("バージョン{0}未満のクライアントからは接続できません", ltVerStr));
          if (clientVer[1] > currentVer[1]) throw ErrorInfo.createFault("03", string.Format("バージョン{0}以上のクライアントからは接続できません",gtVerStr));

          var status = SettingManager.getInstance().getSetting<RestorationSetting>();
          if (status.RestorationStatusEnum == RestorationStatus.AllPgrnDroped && Utility.Compare(clientVer, currentVer) < 0)
          {
            throw ErrorInfo.createFault("RI", string.Format("ログインできません。\r\nログインする場合はエージェント（{0}）と同等以上のバージョンを使用して下さい。", currentVerStr));
          }

          // Stays null on a wrong password or on any exception from the account check or openApp,
          // so the client gets null instead of a fault.
          AppSrvAccessInfo appInf = null;
          try
          {
            Common.WinAccountController ctrl = new Common.WinAccountController();
            if (ctrl.loginCheck(user_name, passwd))
            {
              appInf = WcfPermanentManager.getInstance().openApp(user_name);
              logger.DebugFormat("{0}がログインしました[{1}]", user_name, appInf.Id);
              appInf.Version = currentVer;
            }
            else
            {
              logger.Debug("ユーザ名又はパスワードが違います: {0}", user_name);
            }
          }
          catch (Exception ex)
          {
            logger.Warn("ログイン処理で予期しないエラー:" + user_name, ex);
          }
          return appInf;
        }

        [WCFMethod("LI12")]
        public ManagedAgentServerInfo check(string user_name, string passwd, string license, int id)
      {
          if (AgentService.Restoration.DropAllPgrn.IsDuaringJob) throw ErrorInfo.createFault("RI", AgentService.Restoration.DropAllPgrn.Message);
          try
          {
            Common.WinAccountController ctrl = new Common.WinAccountController();
            if (!ctrl.loginCheck(user_name, passwd)) {
              logger.Debug("ユーザ名又はパスワードが違います: {0}", user_name);
              return null;
            }

            WcfPermanentManager mgr = WcfPermanentManager.getInstance();

            ManagedAgentServerInfo result = mgr.AppEvents.getLocalServerInfo();
            // An id of -1 skips the session check. Otherwise IsLogin reflects whether the pid is
            // registered, and only a registered process has its check date refreshed.
            if (id != -1) {
              // ログイン済みなら session timeout
              logger.InfoFormat("ログイン中に付きプロセス[{1}]のセッションタイムアウトを更新：{0}",user_name,id);
              result.IsLogin = mgr.isOpenProcess(id);
              if (result.IsLogin)
                mgr.AppEvents.setMACheckDate(id, DateTime.Now);
            }

            return result;
          }
          catch (Exception e)
          {
            logger.Error("00", e);
            // Any failure is logged and returned to the client as fault 00.
            throw ErrorInfo.createFault("00", e);
          }
        }
  }
}
