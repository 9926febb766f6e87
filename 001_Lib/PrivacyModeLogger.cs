/*
 * Wraps a log4net ILog behind ILogger, putting the calling method's name in front of messages and
 * honouring one process-wide privacy switch. With privacy on, the extra privacyMessage argument is
 * dropped and exceptions go through filter, which keeps only type names and stack traces. With it
 * off, privacyMessage follows the message after a full-width colon and the whole exception object
 * goes to log4net. getMethod reads a fixed stack depth, so the prefix is right only when a public
 * logging method is called directly. The one-argument Info, Error, Fatal and Warn log without the
 * prefix.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using log4net;
using log4net.Core;


namespace Common
{
    /// <summary>
    /// プライバシー用のロガー機能
    /// </summary>
    public class PrivacyModeLogger : ILogger
    {
        /// <summary>C# ユーザーズ ガイドログを作成するloggerを表します</summary>
        private readonly log4net.ILog _logger;

        /// <summary>出力時のパターン文字列書式(スタックトレースあり)</summary>
        private const string smf = "{0}{1}";

        /// <summary>出力時のパターン文字列書式(プライバシー)</summary>
        private const string pmf = "{0}{1}\r\n{2}";

        /// <summary>出力時のパターン文字列書式(プライバシーＯＦＦ)</summary>
        private const string mmf = "{0}{1}：{2}";

        /// <summary>ロガーインスタンスのプライバシーモードを示す値</summary>
        private static bool isPrivacy;

        /// <summary>呼び出し元のメソッドを取得する際のスタック番号</summary>
        private const int callerFrameIndex = 2;

        /// <summary>
        /// Backed by a static field, so one value governs every instance at each call, and changing
        /// it alters the output of loggers already created. LogManager.setConsole and setFile set
        /// it to false.
        /// </summary>
        public static bool IS_PRIVACY
        {
            get { return isPrivacy; }
            set { isPrivacy = value; }
        }


        public PrivacyModeLogger(Type type)
        {
            // log4net names the logger after the type's full name, so levels set for its namespace
            // apply to it.
            this._logger = log4net.LogManager.GetLogger(type);
        }
        public PrivacyModeLogger(Assembly assm)
        {
            // Takes the logger with an empty name from the repository tied to the given assembly.
            this._logger = log4net.LogManager.GetLogger(assm, "");
        }

        /// <summary>
        /// デバッグメッセージを出力します
        /// </summary>
        /// <param name="message">メッセージ</param>
        public void Debug(object message)
        {
            // Called from a method named Load with message "started", smf yields ".Load- started".
            // Unlike the other one-argument overloads, this one adds the prefix.
            _logger.DebugFormat(smf, getMethod(), message);
        }

        /// <summary>
        /// デバッグメッセージを出力します
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="exception">例外が発生した</param>
        public void Debug(Object message, Exception exception)
        {
            // Privacy on: pmf puts the filtered exception text on the line after the message, and
            // no exception object reaches log4net, so the exception's message never appears.
            // Privacy off: the prefixed message and the raw exception go separately, so the layout
            // renders the exception in full.
            if (IS_PRIVACY) _logger.DebugFormat(pmf, getMethod(), message, filter(exception));
            else _logger.Debug(string.Format(smf, getMethod(), message), exception);
        }

        /// <summary>
        /// デバッグメッセージを出力します
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="privacyMessage">プライバシーメッセージ</param>
        public void Debug(Object message, Object privacyMessage)
        {
            // Privacy on logs only the prefixed message and drops privacyMessage. Privacy off, mmf
            // gives ".Load- saved：path", with a full-width colon between the two parts.
            if (IS_PRIVACY) _logger.DebugFormat(smf, getMethod(), message);
            else _logger.DebugFormat(mmf, getMethod(), message, privacyMessage);
        }

        /// <summary>
        /// デバッグメッセージを出力します
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="privacyMessage">プライバシーメッセージ</param>
        /// <param name="exception">例外が発生した</param>
        public void Debug(Object message, Object privacyMessage, Exception exception)
        {
            // Applies both rules: with privacy on, privacyMessage is discarded and the exception
            // is filtered; with it off, both reach the log unchanged.
            if (IS_PRIVACY) _logger.DebugFormat(pmf, getMethod(), message, filter(exception));
            else _logger.Debug(string.Format(mmf, getMethod(), message, privacyMessage), exception);
        }


        /// <summary>
        /// 報告メッセージを出力します。
        /// </summary>
        /// <param name="message">メッセージ</param>
        public void Info(Object message)
        {
            // Passes the message straight through, so it gets no method prefix and no privacy
            // handling.
            _logger.Info(message);
        }
        /// <summary>
        /// 報告メッセージを出力します。
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="exception">例外が発生した</param>
        public void Info(Object message, Exception exception)
        {
            // Same branching as Debug(Object, Exception), at Info level.
            if (IS_PRIVACY) _logger.InfoFormat(pmf, getMethod(), message, filter(exception));
            else _logger.Info(string.Format(smf, getMethod(), message), exception);
        }
        /// <summary>
        /// 報告メッセージを出力します。
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="privacyMessage">プライバシーメッセージ</param>
        public void Info(Object message, Object privacyMessage)
        {
            // Same as Debug(Object, Object), at Info level: privacyMessage appears only when
            // privacy is off.
            if (IS_PRIVACY) _logger.InfoFormat(smf, getMethod(), message);
            else _logger.InfoFormat(mmf, getMethod(), message, privacyMessage);
        }
        /// <summary>
        /// 報告メッセージを出力します。
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="privacyMessage">プライバシーメッセージ</param>
        /// <param name="exception">例外が発生した</param>
        public void Info(Object message, Object privacyMessage, Exception exception)
        {
            // Same as Debug(Object, Object, Exception), at Info level.
            if (IS_PRIVACY) _logger.InfoFormat(pmf, getMethod(), message, filter(exception));
            else _logger.Info(string.Format(mmf, getMethod(), message, privacyMessage), exception);
        }


        /// <summary>
        /// エラーメッセージを出力します。
        /// </summary>
        /// <param name="message">メッセージ</param>
        public void Error(Object message)
        {
            // Logged exactly as given, with no prefix; the privacy flag does not affect this
            // overload.
            _logger.Error(message);
        }

        /// <summary>
        /// エラーメッセージを出力します。
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="exception">例外が発生した</param>
        public void Error(Object message, Exception exception)
        {
            // Error-level counterpart of Debug(Object, Exception); MailSettingIO reports its
            // failures through this overload.
            if (IS_PRIVACY) _logger.ErrorFormat(pmf, getMethod(), message, filter(exception));
            else _logger.Error(string.Format(smf, getMethod(), message), exception);
        }

        /// <summary>
        /// エラーメッセージを出力します。
        /// </summary>
        /// <param name="message">エラーメッセージ</param>
        /// <param name="privacyMessage">プラバシーメッセージ</param>
        public void Error(Object message, Object privacyMessage)
        {
            // privacyMessage is written only with privacy off, after the full-width colon.
            if (IS_PRIVACY) _logger.ErrorFormat(smf, getMethod(), message);
            else _logger.ErrorFormat(mmf, getMethod(), message, privacyMessage);
        }

        /// <summary>
        /// エラーメッセージを出力します。
        /// </summary>
        /// <param name="message">エラーメッセージ</param>
        /// <param name="privacyMessage">プラバシーメッセージ</param>
        /// <param name="exception">例外が発生した</param>
        public void Error(Object message, Object privacyMessage, Exception exception)
        {
            // With privacy on, both privacyMessage and the exception's message text are left out
            // of the Error entry.
            if (IS_PRIVACY) _logger.ErrorFormat(pmf, getMethod(), message, filter(exception));
            else _logger.Error(string.Format(mmf, getMethod(), message, privacyMessage), exception);
        }


        /// <summary>
        /// 致命的なエラーメッセージを出力します。
        /// </summary>
        /// <param name="message">メッセージ</param>
        public void Fatal(Object message)
        {
            // Passed straight through, with no method prefix.
            _logger.Fatal(message);
        }

        /// <summary>
        /// 致命的なエラーメッセージを出力します
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="exception">例外が発生した</param>
        public void Fatal(Object message, Exception exception)
        {
            // Fatal-level counterpart of Debug(Object, Exception).
            if (IS_PRIVACY) _logger.FatalFormat(pmf, getMethod(), message, filter(exception));
            else _logger.Fatal(string.Format(smf, getMethod(), message), exception);
        }

        /// <summary>
        /// 致命的なエラーメッセージを出力します。
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="privacyMessage">プラバシーメッセージ</param>
        public void Fatal(Object message, Object privacyMessage)
        {
            // privacyMessage reaches the log only when privacy is off.
            if (IS_PRIVACY) _logger.FatalFormat(smf, getMethod(), message);
            else _logger.FatalFormat(mmf, getMethod(), message, privacyMessage);
        }

        /// <summary>
        /// 致命的なエラーメッセージを出力します
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="privacyMessage">プラバシーメッセージ</param>
        /// <param name="exception">例外が発生した</param>
        public void Fatal(Object message, Object privacyMessage, Exception exception)
        {
            // Same rules as the other three-argument overloads, at Fatal level.
            if (IS_PRIVACY) _logger.FatalFormat(pmf, getMethod(), message, filter(exception));
            else _logger.Fatal(string.Format(mmf, getMethod(), message, privacyMessage), exception);
        }


        /// <summary>
        /// 警告メッセージを出力します。
        /// </summary>
        /// <param name="message">メッセージ</param>
        public void Warn(Object message)
        {
            // Passed straight through, with no method prefix.
            _logger.Warn(message);
        }

        /// <summary>
        /// 警告メッセージを出力します。
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="exception">例外が発生した</param>
        public void Warn(Object message, Exception exception)
        {
            // MailSettingIO uses this overload for malformed XML. With privacy on, only the
            // exception types and traces are logged.
            if (IS_PRIVACY) _logger.WarnFormat(pmf, getMethod(), message, filter(exception));
            else _logger.Warn(string.Format(smf, getMethod(), message), exception);
        }

        /// <summary>
        /// 警告メッセージを出力します。
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="privacyMessage">プラバシーメッセージ</param>
        public void Warn(Object message, Object privacyMessage)
        {
            // privacyMessage is dropped when privacy is on.
            if (IS_PRIVACY) _logger.WarnFormat(smf, getMethod(), message);
            else _logger.WarnFormat(mmf, getMethod(), message, privacyMessage);
        }

        /// <summary>
        /// 警告メッセージを出力します。
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="privacyMessage">プラバシーメッセージ</param>
        /// <param name="exception">例外が発生した</param>
        public void Warn(Object message, Object privacyMessage, Exception exception)
        {
            // Same rules as the other three-argument overloads, at Warn level.
            if (IS_PRIVACY) _logger.WarnFormat(pmf, getMethod(), message, filter(exception));
            else _logger.Warn(string.Format(mmf, getMethod(), message, privacyMessage), exception);
        }



        /// <summary>
        /// 指定した書式および 0 個以上のオブジェクトを含めた文字列を C# ユーザーズ ガイドログに書き込みます。 DEBUG と同じ重大度を使います
        /// </summary>
        /// <param name="format">書式情報を含むオブジェクト</param>
        public void DebugFormat(string format, params object[] args)
        {
            // The method prefix is joined onto the format string before formatting, so the
            // placeholder indices in format still match args. The args are not affected by privacy
            // mode.
            _logger.DebugFormat(getMethod() + format, args);
        }

        /// <summary>
        /// 指定した書式および 0 個以上のオブジェクトを含めた文字列を C# ユーザーズ ガイドログ に書き込みます。 INFO と同じ重大度を使います。
        /// </summary>
        /// <param name="format">書式情報を含むオブジェクト</param>
        public void InfoFormat(string format, params object[] args)
        {
            // Same prefixing as DebugFormat, at Info level.
            _logger.InfoFormat(getMethod() + format, args);
        }

        /// <summary>    
        /// 指定した書式および 0 個以上のオブジェクトを含めた文字列を C# ユーザーズ ガイドログ に書き込みます。 ERROR と同じ重大度を使います。
        /// </summary>
        /// <param name="format">書式情報を含むオブジェクト</param>
        public void ErrorFormat(String format, params object[] args)
        {
            _logger.ErrorFormat(getMethod() + format, args);
        }

        /// <summary>    
        /// 指定した書式および 0 個以上のオブジェクトを含めた文字列を C# ユーザーズ ガイドログ に書き込みます。 FATAL と同じ重大度を使います。
        /// </summary>
        /// <param name="format">書式情報を含むオブジェクト</param>
        public void FatalFormat(String format, params object[] args)
        {
            _logger.FatalFormat(getMethod() + format, args);
        }

        /// <summary>
        /// 指定した書式および 0 個以上のオブジェクトを含めた文字列を C# ユーザーズ ガイドログ に書き込みます。 WARN と同じ重大度を使います。
        /// </summary>
        /// <param name="format">書式情報を含むオブジェクト</param>
        public void WarnFormat(String format, params object[] args)
        {
            _logger.WarnFormat(getMethod() + format, args);
        }


        /// <summary>
        /// デバッグメッセージが使用可能かどうかを取得します
        /// </summary>
        public bool IsDebugEnabled
        {
            get
            {
                // Reports the wrapped log4net logger's state; the privacy flag has no effect on
                // it.
                return _logger.IsDebugEnabled;
            }
        }

        /// <summary>
        /// infoメッセージが使用可能かどうかを取得します
        /// </summary>
        public bool IsInfoEnabled
        {
            get
            {
                return _logger.IsInfoEnabled;
            }
        }

        /// <summary>
        /// エラーメッセージが使用可能かどうかを取得します
        /// </summary>
        public bool IsErrorEnabled
        {
            get
            {
                return _logger.IsErrorEnabled;
            }
        }

        /// <summary>
        /// 致命的なメッセージが使用可能かどうかを取得します
        /// </summary>
        public bool IsFatalEnabled
        {
            get
            {
                return _logger.IsFatalEnabled;
            }
        }

        /// <summary>
        /// 警告メッセージが使用可能かどうかを取得します
        /// </summary>
        public bool IsWarnEnabled
        {
            get
            {
                return _logger.IsWarnEnabled;
            }
        }

        /// <summary>
        /// プライバシーモードが使用可能かどうかを取得します
        /// </summary>
        public bool IsPrivacyMode
        {
            get
            {
                // Reads the static flag, so every instance reports the same value.
                return IS_PRIVACY;
            }
        }

        /// <summary>
        /// プライバシーモードのフィルター
        /// </summary>
        /// <param name="exception">フィルター変換する例外</param>
        /// <returns>フィルター文字</returns>
        private string filter(Exception exception)
        {
            // Builds the text from the innermost exception outward. For an
            // InvalidOperationException wrapping an IOException, the result lists the IOException
            // type and stack trace, then the InvalidOperationException type and stack trace, each
            // on its own lines. Exception messages are never included.
            string iex = "";
            Exception exinner = exception.InnerException;
            if (exinner != null) iex = filter(exinner);
            string exm = exception.GetType().ToString();
            // StackTrace is null for an exception that was never thrown, and string.Format writes
            // it as empty.
            string st = exception.StackTrace;
            string retex = string.Format("{0}\r\n{1}", exm, st);
            if (!iex.Equals(""))
            {
                retex = string.Format("{0}\r\n{1}\r\n{2}", iex, exm, st);
            }
            else
            {
                retex = string.Format("{0}\r\n{1}", exm, st);
            }
            return retex;
        }


        /// <summary>
        /// メソッド情報を取得
        /// </summary>
        /// <returns>メソッド情報付きメッセージ</returns>
        private static string getMethod()
        {
            // Frame 0 is getMethod, frame 1 the public logging method and frame 2 its caller. A
            // call to getMethod from any deeper helper would name the wrong method.
            StackFrame apms = new StackFrame(callerFrameIndex);
            MethodBase clickedMethodBase = apms.GetMethod();
            // Gives the method name only, without the type: for caller Load the prefix is ".Load-
            // ". The %c in the layout supplies the logger name.
            return String.Format(".{0}- ", clickedMethodBase.Name);
        }
    }
}
