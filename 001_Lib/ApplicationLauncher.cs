/*
 * Runs one external program per instance, either in the background through start or to completion
 * through exec, which turns a non-zero exit code into a Win32Exception. The constructor adapts the
 * path to the running OS. The exit handler and the IsConsoleRead and CreateNoWindow settings must
 * be set before start, because start wires them into the process. When IsConsoleRead is on, each
 * output and error line is passed to ConsoleMessageReceived from the process's reader threads.
 * waitForExit, getExitCode and ProcessId need start to have run first.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;

namespace Common {
  public delegate void ConsoleReadEventHandler(ApplicationLauncher proc, String message, bool isError);

  /// <summary>
  /// 外部プログラムを起動する。
  /// Windows以外では パスの \ をこのOSの区切りにし、見つからない X.exe はネイティブのコマンド X として起動する
  /// </summary>
  public class ApplicationLauncher : IDisposable {
    /// <summary>起動済みのランチャーで再度起動しようとした</summary>
    public class ProcessReuseException : InvalidOperationException {
      public ProcessReuseException(string message) : base(message) {
      }
    }

    private readonly string arguments;
    /// <summary>
    /// Assigned only in start and never cleared, so a launcher runs at most one process, even after
    /// Dispose.
    /// </summary>
    private Process process = null;
    private EventHandler exitedHandler = null;
    private bool killed = false;

    /// <summary>標準出力・標準エラーを1行ずつ ConsoleMessageReceived へ渡す</summary>
    public bool IsConsoleRead { get; set; }
    public bool CreateNoWindow { get; set; }
    public event ConsoleReadEventHandler ConsoleMessageReceived;

    public string ExePath { get; private set; }

    public int ProcessId {
      get { return process.Id; }
    }

    public ApplicationLauncher(string exe) : this(exe, "") {
    }

    public ApplicationLauncher(string exe, string args) {
      ExePath = toLocalPath(exe);
      arguments = args;
    }

    /// <summary>
    /// On Windows the path is returned as is. Elsewhere "bin\\tool.exe" becomes "bin/tool.exe", and
    /// if no such file exists it becomes "bin/tool".
    /// </summary>
    internal static string toLocalPath(string exe) {
      if (Path.DirectorySeparatorChar == '\\') return exe;
      string path = exe.Replace('\\', Path.DirectorySeparatorChar);
      if (!File.Exists(path) && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
        path = path.Substring(0, path.Length - 4);
      }
      return path;
    }

    /// <summary>終了時に呼ぶイベント（senderはProcess）</summary>
    public void setExitedEvent(EventHandler handler) {
      exitedHandler = handler;
    }

    /// <summary>非同期で起動する</summary>
    public void start(string args) {
      // process is assigned before Start, so a launch that failed still counts as used and a
      // second start throws.
      if (process != null) throw new ProcessReuseException("既に起動したプロセスです：" + ExePath);
      ProcessStartInfo info = new ProcessStartInfo(ExePath, args ?? "");
      info.UseShellExecute = false;
      info.CreateNoWindow = CreateNoWindow;
      info.RedirectStandardOutput = IsConsoleRead;
      info.RedirectStandardError = IsConsoleRead;
      process = new Process();
      process.StartInfo = info;
      // Handlers are attached before Start so no exit or line is missed, and EnableRaisingEvents
      // is needed for Exited to fire.
      if (exitedHandler != null) {
        process.EnableRaisingEvents = true;
        process.Exited += exitedHandler;
      }
      if (IsConsoleRead) {
        process.OutputDataReceived += (sender, e) => onConsoleRead(e.Data, false);
        process.ErrorDataReceived += (sender, e) => onConsoleRead(e.Data, true);
      }
      process.Start();
      if (IsConsoleRead) {
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
      }
    }

    private void onConsoleRead(string message, bool isError) {
      // The handler is copied to a local so an unsubscribe cannot null it between the check and
      // the call. A null message marks end of stream and is dropped.
      ConsoleReadEventHandler handler = ConsoleMessageReceived;
      if (message != null && handler != null) handler(this, message, isError);
    }

    /// <summary>同期で実行する。終了コードが0以外ならWin32Exception</summary>
    public void exec() {
      exec(arguments);
    }

    public void exec(string args) {
      start(args);
      waitForExit();
      int code = getExitCode();
      if (code != 0) throw new Win32Exception(code, ExePath + " の終了コード：" + code);
    }

    public void waitForExit() {
      process.WaitForExit();
    }

    public bool waitForExit(int milliseconds) {
      // After a successful timed wait, the parameterless WaitForExit also waits for redirected
      // output to be read through, so console events are flushed before this returns true.
      if (!process.WaitForExit(milliseconds)) return false;
      process.WaitForExit();
      return true;
    }

    /// <summary>終了コード。Windows以外では 0～255 で返るので負のコードを取り戻し、stop で終わらせたものは Windows の Kill と同じ -1</summary>
    public int getExitCode() {
      if (Path.DirectorySeparatorChar == '\\') return process.ExitCode;
      // The sbyte cast maps 255 to -1 and 254 to -2, while 0 to 127 stay the same.
      return killed ? -1 : (sbyte)process.ExitCode;
    }

    /// <summary>start済みか（ApplicationManager用）</summary>
    internal bool IsStarted {
      get { return process != null; }
    }

    /// <summary>起動したプロセスが動いているか（ApplicationManager用。起動失敗・Dispose後はfalse）</summary>
    internal bool isExecuting() {
      try {
        return process != null && !process.HasExited;
      } catch (InvalidOperationException) {
        return false;
      }
    }

    public void stop() {
      // killed is set before Kill so getExitCode reports -1 once the exit is observed.
      if (process != null && !process.HasExited) {
        killed = true;
        process.Kill();
      }
    }

    public void Dispose() {
      if (process != null) process.Dispose();
    }
  }
}
