/*
 * Produces support-log sections describing the host, a process, drive space, directory contents
 * and database tables, either as tab-separated text lines or as CSV rows. The text sections derive
 * from LogRecords, an IEnumerator<string> in which each MoveNext sets Current to the next line.
 * Most subclasses pick the line by Index and then call the base MoveNext, which advances Index and
 * returns true, while an Index past their last case returns false. The CSV classes instead yield
 * string arrays from GetDataForCSV. ProcessInfoUtil and SystemInfoUtil supply the
 * performance-counter and physical memory readings both forms use.
 */
using Bravolia.Audit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Bravolia.Audit.SupportLog
{
   /// <summary>
   /// システム情報
   /// </summary>
    public class SystemInfo : LogRecords
    {
        private Microsoft.VisualBasic.Devices.ComputerInfo computerInfo;
        private string OSFullName;
        private int CoreNum;

        /// <summary>
        /// The OS name and core count are captured once here. The memory lines are read from
        /// computerInfo when MoveNext reaches them, so they reflect the moment of enumeration.
        /// </summary>
        public SystemInfo()
        {
            computerInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
            OSFullName = computerInfo.OSFullName;
            CoreNum = Environment.ProcessorCount;
        }
        public override bool MoveNext()
        {
            // Index 0 to 3 give the OS, installed memory, available memory and logical core lines.
            // Each memory line carries the raw byte count and a formatted size, separated by tabs.
            switch (Index)
            {
                case 0: Current = "OS\t" + OSFullName;
                    break;
                case 1:
                    long totalMemory = SystemInfoUtil.GetTotalMem(computerInfo);
                    Current = "実装メモリ\t" + totalMemory + "\t" + Common.FileSizeConverter.formatFileSize(totalMemory);
                    break;
                case 2:
                    long availableMemory = SystemInfoUtil.GetAvailableMem(computerInfo);
                    Current = "利用可能メモリ\t" + availableMemory + "\t" + Common.FileSizeConverter.formatFileSize(availableMemory);
                    break;
                case 3: Current = "論理コア数\t" + CoreNum;
                    break;
                // Clearing Current and returning false ends the enumeration without advancing
                // Index, so later MoveNext calls keep returning false until Reset.
                default: Current = null;
                    return false;
            }
            return base.MoveNext();
        }

        public override string GetName()
        {
            return "システム情報";
        }
    }

    /// <summary>
    /// システム情報 - CSV出力用
    /// </summary>
    public class SystemInfoCSV
    {
        /// <summary>
        /// Captures the OS name and core count like SystemInfo does, but GetDataForCSV yields only
        /// the two memory rows.
        /// </summary>
        public SystemInfoCSV()
        {
            computerInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
            OSFullName = computerInfo.OSFullName;
            CoreNum = Environment.ProcessorCount;
        }

        /// <summary>
        /// CSVに出力するデータ
        /// </summary>
        /// <returns></returns>
        public IEnumerable<String[]> GetDataForCSV()
        {
            // Memory is read when the caller enumerates, not in the constructor. Each row is a
            // label, the byte count and the formatted size.
            long totalMemory = SystemInfoUtil.GetTotalMem(computerInfo);
            yield return new string[] { "実装メモリ", totalMemory.ToString(), Common.FileSizeConverter.formatFileSize(totalMemory) };
            long availableMemory = SystemInfoUtil.GetAvailableMem(computerInfo);
            yield return new string[] { "利用可能メモリ", availableMemory.ToString(), Common.FileSizeConverter.formatFileSize(availableMemory)};
        }

        private Microsoft.VisualBasic.Devices.ComputerInfo computerInfo;
        private string OSFullName;
        private int CoreNum;
    }

    public static class SystemInfoUtil
    {
        public static long GetTotalMem(Microsoft.VisualBasic.Devices.ComputerInfo computerInfo)
        {
            // ComputerInfo reports memory as an unsigned byte count, and the cast to long keeps
            // the same value for any size below long.MaxValue.
            return (long)computerInfo.TotalPhysicalMemory;
        }

        public static long GetAvailableMem(Microsoft.VisualBasic.Devices.ComputerInfo computerInfo)
        {
            return (long)computerInfo.AvailablePhysicalMemory;
        }
    }

    /// <summary>
    /// プロセス情報
    /// （AGENT サービスの情報を取得する）
    /// </summary>
    public class ProcessInfo : LogRecords
    {
        // AGENTサービスの情報
        private int Id;
        private string InstanceName;
        private DateTime StartTime;
        private Int64 WorkingSet;
        private Int64 PrivateBytes;
        private Int32 HandleCount;

        public ProcessInfo(Process process)
        {
            // Refresh discards cached process data so the snapshot taken below is current. All
            // values except the private working set and CLR heap rows are fixed at construction.
            process.Refresh();

            Id = process.Id;
            StartTime = process.StartTime;
            WorkingSet = process.WorkingSet64;
            PrivateBytes = process.PrivateMemorySize64;
            HandleCount = process.HandleCount;
            // A null instance name, meaning no counter instance matched the process, makes the
            // private working set and CLR heap rows show 取得できませんでした instead of a value.
            InstanceName = ProcessInfoUtil.LookUpProcessInstanceName(process.Id, process.ProcessName);
        }

        public override string GetName()
        {
            return "プロセス情報　ID：" + Id;
        }

        public override bool MoveNext()
        {
            switch (Index)
            {
                case 0: Current = "プロセスID\t" + Id;
                    break;
                case 1:
                    Current = "インスタンス名\t" + (string.IsNullOrEmpty(InstanceName) ? "取得できませんでした" : InstanceName);
                    break;
                case 2: Current = "起動時刻\t" + StartTime.ToString("yyyy/MM/dd HH:mm:ss");
                    break;
                case 3: Current = "Process / WorkingSet\t" + WorkingSet + "\t" + Common.FileSizeConverter.formatFileSize(WorkingSet);
                    break;
                case 4:
                    string prvMemUsage = "取得できませんでした";
                    if (!string.IsNullOrEmpty(InstanceName))
                    {
                        // This counter and the CLR heap counter in case 7 are queried at
                        // enumeration time, unlike the values captured in the constructor.
                        long workingSet_private = ProcessInfoUtil.GetPrivateWokingSet(InstanceName);
                        prvMemUsage = workingSet_private + "\t" + Common.FileSizeConverter.formatFileSize(workingSet_private);
                    }
                    Current = "Process / WorkingSet - Private\t" + prvMemUsage;
                    break;
                case 5: Current = "Process / Private Bytes\t" + PrivateBytes + "\t" + Common.FileSizeConverter.formatFileSize(PrivateBytes);
                    break;
                case 6: Current = "Process / Handle Count\t" + HandleCount + "\t" + Common.FileSizeConverter.formatFileSize((long)HandleCount);
                    break;
                case 7:
                    string clrMemUsage = "取得できませんでした";
                    if (!string.IsNullOrEmpty(InstanceName))
                    {
                        long allHeaps = ProcessInfoUtil.GetAllHeapBytes(InstanceName);
                        clrMemUsage = allHeaps + "\t" + Common.FileSizeConverter.formatFileSize(allHeaps);
                    }
                    Current = ".NET CLR Memory / # Bytes in all Heaps\t" + clrMemUsage;
                    break;
                default: Current = null;
                    return false;
            }

            return base.MoveNext();
        }
    }

    /// <summary>
    /// プロセス情報goでCSVに出力する用
    /// </summary>
    public class ProcessInfoCSV
    {
        // AGENTサービスの情報
        private bool isCLR;
        private int Id;
        private string InstanceName;
        private DateTime StartTime;
        public Int64 WorkingSet;
        public Int64 PrivateBytes;
        public Int64 WorkingSet_Private;
        private Int64 AllHeaps;
        private Int32 HandleCount;

        /// <summary>
        /// Unlike ProcessInfo, all counter readings are taken here. The CLR heap counter is read
        /// only when isCLR is true, and both counter values stay 0 when no instance name was found.
        /// </summary>
        public ProcessInfoCSV(Process process, bool isCLR)
        {
            process.Refresh();

            Id = process.Id;
            StartTime = process.StartTime;
            WorkingSet = process.WorkingSet64;
            PrivateBytes = process.PrivateMemorySize64;
            HandleCount = process.HandleCount;
            InstanceName = ProcessInfoUtil.LookUpProcessInstanceName(process.Id, process.ProcessName);
            if (!string.IsNullOrEmpty(InstanceName))
            {
                if (isCLR) AllHeaps = ProcessInfoUtil.GetAllHeapBytes(InstanceName);
                WorkingSet_Private = ProcessInfoUtil.GetPrivateWokingSet(InstanceName);
            }
            this.isCLR = isCLR;
        }

        /// <summary>
        /// CSVに出力するデータ
        /// </summary>
        /// <returns></returns>
        public IEnumerable<String[]> GetDataForCSV()
        {
            // Builds one row of alternating label and value cells, sixteen in all, so the whole
            // process fits on a single CSV line.
            List<string> lists = new List<string>();
            lists.Add("ファイル名");
            lists.Add((string.IsNullOrEmpty(InstanceName) ? "取得できませんでした" : InstanceName));
            lists.Add("PID");
            lists.Add(Id.ToString());
            lists.Add("起動時刻");
            lists.Add(StartTime.ToString("yyyy/MM/dd HH:mm:ss"));
            lists.Add("Process / WorkingSet");
            lists.Add(WorkingSet.ToString());
            lists.Add("Process / WorkingSet - Private");
            if (!string.IsNullOrEmpty(InstanceName))
            {
                lists.Add(string.Format("{0}", WorkingSet_Private));
            }
            else
            {
                lists.Add("取得できませんでした");
            }
            lists.Add("Process / Private Bytes");
            lists.Add(PrivateBytes.ToString());
            lists.Add("Process / Handle Count");
            lists.Add(HandleCount.ToString());
            lists.Add(".NET CLR Memory / # Bytes in all Heaps");
            // The heap cell is "-" when the process is not flagged as CLR. It holds the heap byte
            // count when the process is flagged and an instance was found, and the not-obtained
            // text otherwise.
            if (!isCLR)
            {
                lists.Add("-");
            }
            else if (!string.IsNullOrEmpty(InstanceName))
            {
                lists.Add(string.Format("{0}", AllHeaps));
            }
            else
            {
                lists.Add("取得できませんでした");
            }
            yield return lists.ToArray();
        }
    }

    /// <summary>
    /// Process情報を取得するもの
    /// </summary>
    public static class ProcessInfoUtil
    {

        // インスタンス一覧取得
        public static string LookUpProcessInstanceName(int pid, string processName)
        {
            // Performance counter instance names for processes that share a name get suffixes such
            // as name#1, so the prefix alone cannot identify one process. Each candidate's ID
            // Process counter is compared with pid; the first match is returned, or null when none
            // matches.
            var category = new PerformanceCounterCategory("Process");
            var instanceNames = category.GetInstanceNames();

            foreach (string instanceName in instanceNames)
            {
                if (instanceName.StartsWith(processName))
                {
                    // An instance was found, so check it to see if its the right instance.
                    using (var processIDCounter = new PerformanceCounter("Process", "ID Process", instanceName, true))
                    {
                        // The counter is opened read-only and disposed after each comparison.
                        if ((int)processIDCounter.RawValue == pid)
                        {
                            return instanceName;
                        }
                    }
                }
            }
            return null;
        }

        public static Int64 GetPrivateWokingSet(String instanceName)
        {
            return (Int64)PerformanceCounterNextValue("Process", "Working Set - Private", instanceName);
        }
        public static Int64 GetAllHeapBytes(String instanceName)
        {
            return (Int64)PerformanceCounterNextValue(".NET CLR Memory", "# Bytes in all Heaps", instanceName);
        }

        /// <summary>
        /// Creates a counter for a single reading and disposes it. Callers cast the float sample to
        /// Int64, which drops any fractional part.
        /// </summary>
        private static float PerformanceCounterNextValue(string categoryName, string counterName, string instanceName)
        {
            using (PerformanceCounter counter = new PerformanceCounter(categoryName, counterName, instanceName))
            {
                return counter.NextValue();
            }
         }
    }

    /// <summary>
    /// ドライブ容量
    /// </summary>
    public class DriveSize : LogRecords
    {
        private string path;
        private string name;
        private long Free;
        private long Total;

        public DriveSize(string path, string name) 
        {
            this.path = path;
            this.name = name;
            // Free and Total are filled by reference here, so the lines show the space at
            // construction time, not at enumeration.
            Common.PhysicalFileUtil.getDriveSpace(path, ref Free, ref Total);
        }

        public override string GetName()
        {
            return name;
        }

        public override bool MoveNext()
        {
            // Index 0 to 2 give the path, total space and free space lines, each size with its raw
            // byte count and formatted form.
            switch (Index)
            {
                case 0: Current = "パス\t" + path;
                    break;
                case 1: Current = "全体容量\t" + Total + "\t" +  Common.FileSizeConverter.formatFileSize(Total);
                    break;
                case 2: Current = "空き容量\t" + Free + "\t" + Common.FileSizeConverter.formatFileSize(Free);
                    break;
                default: return false;
            }

            return base.MoveNext();
        }
    }

    /// <summary>
    /// ドライブ容量（CSV出力用）
    /// </summary>
    public class DriveSizeCSV
    {
        private string path;
        private string name;
        private long Free;          // 空き容量
        private long Total;         // 全体容量

        public DriveSizeCSV(string path, string name)
        {
            this.path = path;
            this.name = name;
            // Free and Total are filled by reference at construction, so the rows report space at
            // that moment.
            Common.PhysicalFileUtil.getDriveSpace(path, ref Free, ref Total);
        }

        public string GetName()
        {
            return name;
        }
        public IEnumerable<String[]> GetDataForCSV()
        {
            // Path.GetPathRoot gives the root of path, for example D:\ for D:\data, so a section
            // named Backup yields labels like Backup(D:\)全体容量.
            string drive = Path.GetPathRoot(path);
            yield return new string[] { GetName() + "パス", path };
            yield return new string[] { string.Format("{0}({1})全体容量", GetName(), drive), Total.ToString(), Common.FileSizeConverter.formatFileSize(Total) };
            yield return new string[] { string.Format("{0}({1})空き容量", GetName(), drive), Free.ToString(), Common.FileSizeConverter.formatFileSize(Free)};
        } 
    }

    /// <summary>
    /// 指定ディレクトリのファイル名一覧
    /// </summary>
    public class FilesInDir : LogRecords
    {
        private DirectoryInfo dir;
        private bool isWriteHash;
        private string name;

        private IEnumerator<FileInfo> fileEnum;

        public FilesInDir(string dirPath, bool isWriteHash, string name)
        {
            dir = new DirectoryInfo(dirPath);
            this.isWriteHash = isWriteHash;
            this.name = name;
            this.fileEnum = dir.EnumerateFiles().GetEnumerator();
        }

        public override string GetName()
        {
            if (!string.IsNullOrEmpty(name)) return name;
            return dir.FullName;
        }

        public override bool MoveNext()
        {
            // Walks the directory's files directly instead of using Index, so the base MoveNext is
            // never called. Each line is the file name, size in bytes and last write time,
            // separated by tabs.
            bool hasValue = fileEnum.MoveNext();
            if (hasValue)
            {
                Current = fileEnum.Current.Name
                    + "\t" + fileEnum.Current.Length
                    + "\t" + fileEnum.Current.LastWriteTime;
                if (isWriteHash)
                {
                    // With isWriteHash set, every file is read in full to compute its SHA-256
                    // hash, which adds work in proportion to file size.
                    Current += "\t" + Common.crypto.HashConverter.ComputeHashStr(Common.crypto.AlgorithmName.SHA256, fileEnum.Current.FullName);
                }
            }
            return hasValue;
        }
    }


    /// <summary>
    /// Base for the text sections. Index counts the lines already produced, and GetName, which
    /// names a section, defaults to the full type name.
    /// </summary>
    public abstract class LogRecords : System.Collections.Generic.IEnumerator<string>
    {
        public string Current { get; set; }

        /// <summary>
        /// 現在のインデックス
        /// </summary>
        protected uint Index = 0;

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }

        /// <summary>
        /// Dispose only sets Index back to 0 and releases nothing.
        /// </summary>
        public virtual void Dispose()
        {
            Reset();
        }

        /// <summary>
        /// Subclasses call this after setting Current, to count the line and report that one was
        /// produced.
        /// </summary>
        public virtual bool MoveNext()
        {
            Index++;
            return true;
        }

        public virtual void Reset()
        {
            Index = 0;
        }

        public virtual string GetName()
        {
            return this.GetType().FullName;
        }
    }

    public class TableRec<T> : LogRecords
    {
        private IEnumerator<T> recEnum;

        public TableRec(IEnumerable<T> recList)
        {
            recEnum = recList.GetEnumerator();
        }

        public override string GetName()
        {
            return DBQueryUtil.getTableName(typeof(T));
        }


        public override bool MoveNext()
        {
            // Index 0 produces the column header line from T's properties. Later calls emit one
            // line per record until the record enumerator runs out.
            if (Index == 0)
                Current = DBQueryUtil.getPropertyStr(typeof(T), "");
            else
                if (recEnum.MoveNext())
                    Current = DBQueryUtil.getValueStr(recEnum.Current);
                else
                    return false;

            return base.MoveNext();
        }
    }
}
