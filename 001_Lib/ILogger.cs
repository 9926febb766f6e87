/*
 * Defines the logging contract. Each level from Debug to Warn takes a message object, optionally
 * with an exception, a separate privacy message, or both. Each level also has a Format variant and
 * an enabled flag, and IsPrivacyMode reports the logger's privacy mode.
 */
using System;
using System.Diagnostics;

namespace Common {
  public interface ILogger {
    void Debug(object message);
    void Debug(object message, Exception exception);
    void Debug(object message, object privacyMessage);
    void Debug(object message, object privacyMessage, Exception exception);

    void Info(object message);
    void Info(object message, Exception exception);
    void Info(object message, object privacyMessage);
    void Info(object message, object privacyMessage, Exception exception);

    void Error(object message);
    void Error(object message, Exception exception);
    void Error(object message, object privacyMessage);
    void Error(object message, object privacyMessage, Exception exception);

    void Fatal(object message);
    void Fatal(object message, Exception exception);
    void Fatal(object message, object privacyMessage);
    void Fatal(object message, object privacyMessage, Exception exception);

    void Warn(object message);
    void Warn(object message, Exception exception);
    void Warn(object message, object privacyMessage);
    void Warn(object message, object privacyMessage, Exception exception);

    /// <summary>
    /// Format variants take a composite format string and its arguments instead of a prebuilt
    /// message object.
    /// </summary>
    void DebugFormat(string format, params object[] args);
    void InfoFormat(string format, params object[] args);
    void ErrorFormat(string format, params object[] args);
    void FatalFormat(string format, params object[] args);
    void WarnFormat(string format, params object[] args);

    bool IsDebugEnabled { get; }
    bool IsInfoEnabled { get; }
    bool IsErrorEnabled { get; }
    bool IsFatalEnabled { get; }
    bool IsWarnEnabled { get; }

    bool IsPrivacyMode { get; }
  }
}
