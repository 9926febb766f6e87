/*
 * Writes and reads comma-separated files. Every failure is turned into one of the local exception
 * types, so callers only need to catch those. CSVWriter opens a file for its sole use, quotes
 * every field and counts the rows written. CSVReader wraps TextFieldParser and counts the rows
 * read. Each class holds its file stream from construction until Close or Dispose.
 * CsvSkipException is declared here, but neither class throws it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.VisualBasic.FileIO;
using System.Security.AccessControl;
namespace Bravolia.Audit.IO {


    /// <summary>
    /// CSVのIOエラー
    /// </summary>
    public class CsvIOException:Exception {
        public CsvIOException(String msg,Exception e):base(msg,e) {
        }
        public CsvIOException(String msg):base(msg){
        }
    }

    /// <summary>
    /// CSVのフォーマットエラー
    /// </summary>
    public class CsvFormatException : Exception
    {
        public CsvFormatException(String msg, Exception e) : base(msg, e) { }
        public CsvFormatException(String msg) : base(msg) { }
    }

    /// <summary>
    /// CSVからの読み出しでスキップが必要なときのエラー（ユーザのグループ取得など）
    /// </summary>
    public class CsvSkipException : Exception
    {
        public CsvSkipException(String msg, Exception e) : base(msg, e) { }
        public CsvSkipException(String msg) : base(msg) { }
    }
    /// <summary>
    /// CSV Writer
    /// </summary>
    public class CSVWriter : IDisposable {
        /// <summary>
        /// Used as the FileStream buffer size in bytes and as the StreamWriter buffer size in
        /// characters, 64 KiB in each case.
        /// </summary>
        internal const int buf_size = 65536;

        /// <summary>
        /// Incremented only after a row's line ending has been written, so a row that fails partway
        /// through is not counted.
        /// </summary>
        public int RowCount{get;private set;}

        private StreamWriter sr;
        /// <summary>
        /// ファイルサイズ
        /// </summary>
        public long FileSize
        {
            get
            {
                // Flushing first moves buffered text into the file stream. Without it, Length
                // would leave out characters still held in the writer's buffer.
                sr.Flush();
                return sr.BaseStream.Length;
            }
        }
        /// <summary>
        /// CSV Writer
        /// </summary>
        /// <param name="path">出力先パス</param>
        public CSVWriter(String path) : this(path, Encoding.UTF8) { }
        /// <summary>
        /// CSV Writer
        /// </summary>
        /// <param name="path">出力先パス</param>
        /// <param name="encode">エンコード</param>
        public CSVWriter(String path,Encoding encode) {
            try {
                // FileMode.Create replaces any existing file. FileShare.None stops other processes
                // from opening the file while this writer is alive.
                FileStream fs = new FileStream(path, FileMode.Create, System.Security.AccessControl.FileSystemRights.Modify, FileShare.None, buf_size, FileOptions.SequentialScan);
                fs.SetLength(0);
                // With Encoding.UTF8, StreamWriter writes a byte-order mark at the start of the
                // new, empty file.
                this.sr = new StreamWriter(fs, encode,buf_size);
                RowCount = 0;
            }catch(Exception e) {
                // Any open failure, such as a missing directory or a locked file, is raised as
                // CsvIOException with the path in its message.
                throw new CsvIOException("アクセス失敗："+path,e);
            }
        }
        /// <summary>
        /// 行を書き出す
        /// </summary>
        /// <param name="cols"></param>
        public void writeRow(List<String> cols){
            try
            {
                // Every field is quoted, so commas and quotes inside values survive. An empty list
                // writes only a bare line ending.
                int numcol = cols.Count;
                for (int i = 0; i < numcol; i++)
                {
                    if (i != 0)
                    {
                        sr.Write(',');
                    }
                    String elm=EncloseDoubleQuotes(cols[i]);
                    sr.Write(elm);
                }
                // Rows always end in CRLF, whatever the platform.
                sr.Write("\r\n");
                RowCount++;
            }catch(Exception e) {
                // A null list or a null field fails inside this try and is reported as
                // CsvIOException.
                throw new CsvIOException("CSV書き出し中",e);
            }
        }
        /// <summary>
        /// 閉じる
        /// </summary>
        public void Close()
        {
            this.sr.Close();
        }
        public void Dispose()
        {
            this.sr.Dispose();
        }
        /// <summary>
        /// 文字列をエンクロースする
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        private string EncloseDoubleQuotes(string field)
        {
            // Quotes are doubled before the field is enclosed. For example, a"b becomes "a""b".
            field = field.Replace("\"", "\"\"");
            return "\"" + field + "\"";
        }
        /// <summary>
        /// 書き込みのためにファイルサイズを1バイト強制的に変更する
        /// </summary>
        public void resetWriteDate()
        {
            // Growing the stream by one byte and then shrinking it back leaves the content
            // unchanged. It still issues writes to the file, which updates the file's last-write
            // time.
            long p=sr.BaseStream.Length;
            sr.BaseStream.SetLength(p + 1);
            sr.BaseStream.SetLength(p);
        }


    }
    /// <summary>
    /// CSV Reader（改行を含んだセルはできない）
    /// </summary>
    public class CSVReader : IDisposable {
        private Microsoft.VisualBasic.FileIO.TextFieldParser parser;

        public bool CanRead
        {
            get
            {
                // Mirrors TextFieldParser.EndOfData. Test it before each read, because calling
                // read at the end of the data fails.
                return !parser.EndOfData;
            }
        }
        public int ReadCount { get; private set; }


        /// <summary>
        /// CSV リーダ
        /// </summary>
        /// <param name="path">ファイルパス</param>
        public CSVReader(String path) : this(path, Encoding.UTF8) { }
        /// <summary>
        /// CSV リーダ
        /// </summary>
        /// <param name="path">ファイルパス</param>
        /// <param name="encode">エンコード</param>
        public CSVReader(String path, Encoding encode) {
            try
            {
                // FileShare.Read lets other readers open the file but blocks writers while this
                // reader is open.
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
                this.parser = new TextFieldParser(fs, encode);
                this.parser.TextFieldType = FieldType.Delimited;
                // Only commas split fields. TextFieldParser still honours double-quoted fields by
                // default, so a file from CSVWriter reads back field for field.
                this.parser.SetDelimiters(new String[] { "," });
                ReadCount = 0;
            }catch(Exception e) {
                throw new CsvIOException("CSV読み込み準備",e);
            }
        }
        public void Dispose()
        {
            this.parser.Close();
            this.parser.Dispose();
        }
        /// <summary>
        /// 行を読んで返す
        /// </summary>
        /// <returns></returns>
        public List<String> read() {
            try {
                // At the end of the data, ReadFields returns null and ToList throws. That lands in
                // the general catch and becomes CsvIOException.
                List<String> rt=parser.ReadFields().ToList<String>();
                ReadCount++;
                return rt;
            }catch(Microsoft.VisualBasic.FileIO.MalformedLineException e) {
                // Malformed quoting is reported separately as CsvFormatException, with the
                // parser's current line number appended to the message.
                throw new CsvFormatException("不正なCSVフォーマット::"+parser.LineNumber,e);
                

            }catch(Exception e) {
                throw new CsvIOException("CSV読み込み中", e);
            }
        }
    }
}
