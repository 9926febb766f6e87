/*
 * Exports the Windows Application and System event logs into a folder, created if missing, as one
 * .evtx file named after each log. Both public methods go through the same private export step.
 */
using System.IO;
using System.Globalization;
using System.Diagnostics.Eventing.Reader;

namespace LogCopy
{
	public class EventLog
	{
		/**
    	 * アプリケーションをエクスポート
    	 */
		public void ExportApplicationLog(string saveEventLogFolder)
		{
			export(saveEventLogFolder, "Application");
		}

		public void ExportSystemLog(string saveEventLogFolder)
		{
			export(saveEventLogFolder, "System");
		}

		private void export(string saveEventLogFolder, string log)
		{
			if (!Directory.Exists(saveEventLogFolder))
			{
				Directory.CreateDirectory(saveEventLogFolder);
			}

			using (EventLogSession session = new EventLogSession())
			{
				//ログのエクスポートを行います。
				var filePath = Path.Combine(saveEventLogFolder, log + ".evtx");
				// The "*" query selects every event, and the culture sets the language of the
				// exported messages.
				session.ExportLogAndMessages(log, PathType.LogName, "*", filePath, false, CultureInfo.CurrentCulture);
			}
		}
	}
}
