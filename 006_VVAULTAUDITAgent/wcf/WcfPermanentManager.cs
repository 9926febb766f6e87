/*
 * Singleton host for the login service. It keeps pid-to-user and pid-to-one-time-password maps for
 * the app-server processes it launches. ExeDir must be set and Open called before openApp, because
 * Open sets HostName and creates AppEvents. openApp launches the process and blocks until the
 * process prints HostOpen or exits. closeApp requires the matching one-time password; once no
 * users remain, all MA servers are logged out. Close shuts the host, cancels AppEvents' token and
 * kills the processes at the executable path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Common;
using Common.wcf;
using Bravolia.Audit;

namespace AgentService.wcf
{
  public class WcfPermanentManager : AbstWCFManager
  {
    private static ILogger logger = LogManager.GetLogger();
    private static ILogger rootlogger = LogManager.GetRootLogger();

    private const string EXE_NAME = "VVAULTAUDITAppServer.exe";

    /// <summary>
    /// Must be set before openApp or Close, which combine it with the executable name directly.
    /// </summary>
    public static string ExeDir = null;

    public bool IsLoginUserExist
    {
      get { return users.Count > 0; }
    }

    public string ExePath
    {
      get
      {
        if (string.IsNullOrEmpty(ExeDir)) throw new InvalidOperationException("ExeDirに値をセットして下さい");
        return Path.Combine(ExeDir, EXE_NAME);
      }
    }

    private string HostName = null;
    internal AppRemoteObj AppEvents = null;

    private static WcfPermanentManager _instance = null;

    /// <summary>
    /// Entries are added in openApp and removed by the process exit handler or closeApp. Its count
    /// drives IsLoginUserExist and the logoutAll in closeApp.
    /// </summary>
    private Dictionary<int, string> users = new Dictionary<int, string>();

    /// <summary>
    /// Holds the one-time password issued for each launched pid, which closeApp compares before
    /// killing.
    /// </summary>
    private Dictionary<int, string> onetimePasswds = new Dictionary<int, string>();

    private WcfPermanentManager()
    {
    }

    public static WcfPermanentManager getInstance()
    {
      if (_instance == null)
        _instance = new WcfPermanentManager();
      return _instance;
    }

    protected override void init()
    {
      Name = "VAuditAgentPrm";
      Namespace = "wcf";
      // Exposes LoginCtrl at the "Login" endpoint, served by WCFPermanentService.
      AddServiceEndpoint(typeof (LoginCtrl), "Login");
      serviceClass = typeof (WCFPermanentService);
      isValidUserPass = false;
      isValidClientCert = false;
    }

    internal AppSrvAccessInfo openApp(string user_name)
    {
      AgentService.job.periodic.MAConnect.getInstance().loginAll();
      // A second login for the same user is allowed and only logged.
      if (users.ContainsValue(user_name))
      {
        logger.Warn("既存のログイン情報が存在します:" + user_name + " 重複ログインを開始します");
      }
      SettingManager m = SettingManager.getInstance();
      AgentSetting setting = m.getSetting<AgentSetting>();

      AppSrvAccessInfo appInf = new AppSrvAccessInfo();

      // A new GUID string per launch is passed to the process and returned to the client. The
      // client needs it later to close the process.
      appInf.Onetime_Passwd = Guid.NewGuid().ToString();

      using (CancellationTokenSource tokenSource = new CancellationTokenSource())
      {
        // This handle is never set, so the Wait below ends only when tokenSource is cancelled by a
        // HostOpen line or by the exit handler.
        ManualResetEventSlim waitHandle = new ManualResetEventSlim();

        ApplicationLauncher al = ApplicationManager.getInstance().createLauncher(Path.Combine(ExeDir, EXE_NAME));
        al.IsConsoleRead = true;
        al.ConsoleMessageReceived += (ApplicationLauncher proc, string message, bool isError) =>
        {
          // A line starting with HostOpen releases the wait. Every line is still logged: error
          // output as Fatal and other output as Error.
          if (message.StartsWith("HostOpen"))
          {
            tokenSource.Cancel();
          }
          if (isError)
          {
            rootlogger.FatalFormat("AppServer({0}) {1}", al.ProcessId, message);
          }
          else
          {
            rootlogger.ErrorFormat("AppServer({0}) {1}", al.ProcessId, message);
          }
        };

        // If the process exits after openApp has returned, tokenSource is already disposed and
        // Cancel throws ObjectDisposedException. The empty catch absorbs it, and the map removals
        // before it have already run.
        al.setExitedEvent((object sender, EventArgs e) =>
        {
          try
          {
            Process p = sender as Process;
            onetimePasswds.Remove(p.Id);
            users.Remove(p.Id);
            tokenSource.Cancel();   // HostOpen の前に終了しても待ち続けない
          }
          catch (Exception){}
        });
        al.CreateNoWindow = true;
        al.IsConsoleRead = true;

        // -d is appended only when the root logger has debug enabled.
        string debugOpt = rootlogger.IsDebugEnabled ? " -d" : "";
        // Passes the DB setting, host name, viewer timeout, user, one-time password and AppEvents'
        // IPC URI. AppEvents must exist, so Open has to run first.
        al.start(string.Format("-s \"{0}\" -h \"{1}\" -t \"{2}\" -l \"{3}\" -p \"{4}\" -u {5} -m",
          setting.DB.ToPlaneString(), HostName, setting.Viewer_Timeout_M, user_name, appInf.Onetime_Passwd ,AppEvents.AppIcpUri.AbsoluteUri) + debugOpt);
        appInf.Id = al.ProcessId;
        users.Add(appInf.Id, user_name);
        onetimePasswds[appInf.Id] = appInf.Onetime_Passwd;

        try
        {
          // No timeout: this blocks until the process reports HostOpen or exits.
          waitHandle.Wait(tokenSource.Token);
        }
        catch (OperationCanceledException)
        {}
      }

      return appInf;
    }

    internal string closeApp(AppSrvAccessInfo appInf)
    {
      try
      {
        string expected;
        // An unknown pid or a password differing under ordinal comparison returns null without
        // killing anything.
        if (!onetimePasswds.TryGetValue(appInf.Id, out expected)
            || !string.Equals(expected, appInf.Onetime_Passwd, StringComparison.Ordinal))
        {
          return null;
        }
        return closeApp(appInf.Id);
      }
      finally
      {
        // Runs even after a rejected close, so the MA servers are logged out whenever no users
        // remain.
        if (users.Count == 0)
        {
          AgentService.job.periodic.MAConnect.getInstance().logoutAll();
        }
      }
    }

    /// <summary>
    /// Kills the process, clears its check date and removes its entries. A KeyNotFoundException
    /// from any step returns null.
    /// </summary>
    internal string closeApp(int pid)
    {
      try
      {
        ApplicationManager.getInstance().kill(pid);
        AppEvents.clearMACheckDate(pid);
        String user = removeUser(pid);
        return user;
      }
      catch (KeyNotFoundException)
      {
        return null;
      }
    }

    private string removeUser(int pid)
    {
      try
      {
        onetimePasswds.Remove(pid);
        if (users.Count == 0)
          return null;
        // An unknown pid throws KeyNotFoundException here. It is not caught in this method and
        // reaches closeApp(int), which returns null.
        var user = users[pid];
        users.Remove(pid);
        return user;
      }
      catch (InvalidOperationException)
      {
        return null;
      }
    }

    public override void Open(string hostname)
    {
      base.Open(hostname);
      HostName = hostname;
      // AppEvents is created on the first Open and reused afterwards, while HostName is updated on
      // every Open.
      if (AppEvents == null)
      {
        AppEvents = new AppRemoteObj();
        logger.InfoFormat("アプリサーバ用IPC：{0}", AppEvents.AppIcpUri.AbsoluteUri);
      }
    }

    public override void Close()
    {
      try
      {
        base.Close();
        AppEvents.interrupt();
      }
      finally
      {
        // Runs in finally, so launched processes are killed even if closing the host or
        // interrupting throws.
        ApplicationManager.getInstance().kill(Path.Combine(ExeDir, EXE_NAME));
      }
    }

    /// <summary>
    /// 指定された PID を持つアプリがこの agent からログインしているかどうかを返す。
    /// </summary>
    /// <returns>別途 agent で確認するので、アプリがまだ生存しているかについては保証していない</returns>
    internal bool isOpenProcess(int pid)
    {
      return users.ContainsKey(pid);
    }
  }
}
