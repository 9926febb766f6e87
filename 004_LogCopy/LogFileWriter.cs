/*
 * Writes named record sets to a Shift_JIS text file. Each set is framed by Start and End marker
 * lines, with one tab-indented line per record.
 */
using System;
using System.IO;
using System.Text;
using Bravolia.Audit.SupportLog;

namespace LogCopy
{
	public class LogFileWriter : IDisposable
	{
		private StreamWriter writer;

		public LogFileWriter(string filePath)
		{
			// FileMode.Create truncates any existing file. The first line written is a round-trip
			// ISO 8601 timestamp.
			writer = new StreamWriter(new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough), Encoding.GetEncoding("Shift_JIS"));
			writer.WriteLine(DateTime.Now.ToString("o"));
		}

		public void Dispose()
		{
			writer.Dispose();
		}

		public void write(LogRecords records)
		{
			writer.WriteLine("----- " + records.GetName() + " Start -----");
			while (records.MoveNext())
			{
				writer.Write("\t");
				writer.WriteLine(records.Current);
			}
			writer.WriteLine("----- " + records.GetName() + " End -----");
		}
	}

}
