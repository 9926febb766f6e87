/*
 * Creates PrivacyModeLogger instances and sets up log4net with one console appender or one
 * size-rolled file appender. GetLogger reads the caller's stack frame, so each logger is named
 * after the class that asks for it. Both setup methods set the shared PrivacyModeLogger.IS_PRIVACY
 * flag to false before they activate the appender and pass it to BasicConfigurator.
 */
using System.Diagnostics;
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Layout;

namespace Common
{
    public static class LogManager
    {

        public static ILogger GetLogger()
        {
            // Frame 1 is the method that called GetLogger, so the logger takes that method's
            // declaring type; a static field initializer runs inside its class's static
            // constructor, so there it names the owning class.
            StackFrame apms = new StackFrame(1);
            MethodBase clickedMethodBase = apms.GetMethod();
            return new PrivacyModeLogger(clickedMethodBase.DeclaringType);
        }

        public static ILogger GetRootLogger()
        {
            // Returns the logger with an empty name from the entry assembly's repository.
            return new PrivacyModeLogger(Assembly.GetEntryAssembly());
        }

        public static ILogger GetRootLogger(Assembly assm)
        {
            return new PrivacyModeLogger(assm);
        } 

        /// <summary>
        /// 簡易ロガー設定
        /// </summary>
        /// <param name="isDebug">デバッグ出力有無</param>
        public static void setConsole(bool isDebug)
        {
            // Default pattern: %c is the logger name, %m the message and %n a newline.
            setConsole(isDebug, "%c %m%n");
        }

        /// <summary>
        /// 簡易ロガー設定
        /// </summary>
        /// <param name="isDebug">デバッグ出力有無</param>
        /// <param name="pattern">出力書式</param>
        public static void setConsole(bool isDebug, string pattern)
        {
            PatternLayout appLo = new PatternLayout(pattern); 

            log4net.Appender.ConsoleAppender appender = new log4net.Appender.ConsoleAppender();
            appender.Layout = appLo;
            // A Debug threshold lets Debug and higher levels through; otherwise only Info and
            // higher reach the console.
            appender.Threshold = isDebug ? Level.Debug : Level.Info;
            // The flag is static, so this turns privacy mode off for every PrivacyModeLogger,
            // including ones created earlier.
            PrivacyModeLogger.IS_PRIVACY = false;
            // ActivateOptions has to run after all properties are set and before Configure, or the
            // appender works with incomplete settings.
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
        }

        /// <summary>
        /// 日付ファイルロガーの設定
        /// </summary>
        /// <param name="isDebug">デバッグ出力有無</param>
        /// <param name="path">出力先パス</param>
        public static void setFile(bool isDebug, string path)
        {
            PatternLayout appLo = new PatternLayout("%d %c %m%n"); 

            log4net.Appender.RollingFileAppender appender = new log4net.Appender.RollingFileAppender();
            appender.Layout = appLo;
            appender.Threshold = isDebug ? Level.Debug : Level.Info;
            appender.File = path;
            appender.AppendToFile = true;
            // Rolls by size: once the file passes 1MB it is rolled over, and at most five older
            // files are kept.
            appender.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size;
            appender.StaticLogFileName = false;
            appender.MaxSizeRollBackups = 5;
            appender.MaximumFileSize = "1MB";
            PrivacyModeLogger.IS_PRIVACY = false;
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
        }
    }
}
