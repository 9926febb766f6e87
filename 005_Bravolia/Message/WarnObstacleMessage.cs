/*
 * Keeps the table of warning and failure texts for each background job and turns stored result
 * records into notification mails. Messages maps a job type to a map from result code to a text
 * template and a level. getDefault builds the built-in table once and keeps it in a static field.
 * getMessage and getFormattedMessage look up and fill templates, and getRecordMessage formats one
 * record. Each mail builder gathers a list of records into a MessageData with subject, body, event
 * ID and event-log type. Every builder except getWarnObstacle reads the first record, so its list
 * must not be empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Common;
namespace Bravolia.Audit.Message
{
    [Serializable]
    public class WarnObstacleMessage : IManagedSetting,XMLFile
    {
        /// <summary>
        /// The outer key is the job type and the inner key the result code. In the default table,
        /// negative codes mostly carry failure texts and positive codes success texts.
        /// </summary>
        public XMLDictionary<WarnObstacleJobType, XMLDictionary<int, WarnObstacleSet>> Messages { get; set; }

        //EnvironmentCheck
        public const int CODE_AuditSharePolicy = -1;
        public const int CODE_EventLogSize = -2;
        public const int CODE_EventLogWriteType = -3;
        public const int CODE_DB_Dir_Free = -4;
        public const int CODE_Arc_Dir_Free = -5;
        public const int CODE_DB_Dir_NotFound = -6;
        public const int CODE_Arc_Dir_NotFound = -7;
        public const int CODE_AuditWinLogonPolicy = -8;
        public const int CODE_Mail_MailServer = -9;
        public const int CODE_Mail_MailTo = -10;
        public const int CODE_Tmp_Dir_Free = -11;
        public const int CODE_Tmp_Dir_NotFound = -12;
        public const int CODE_CSV_Dir_Free = -13;
        public const int CODE_CSV_Dir_NotFound = -14;

        //DairyReport
        public const int RET_CODE_DB_ERROR = -2;

        /// <summary>
        /// Casts the integer job type to the enum and does a two-level lookup. A missing job type
        /// or code produces a fallback text instead of an exception.
        /// </summary>
        public string getMessage(int jobType, int errCode)
        {
            try
            {
                return Messages[(WarnObstacleJobType)jobType][errCode].Message;
            }
            catch (KeyNotFoundException)
            {
                // The fallback says the program is outdated, then adds the enum ToString and the
                // code. ToString gives the member name, or the plain number when no member
                // matches.
                return "プログラムが古いため表示できません。最新のものに更新して下さい。" + ((WarnObstacleJobType)jobType).ToString() + " Code:" + errCode.ToString();
            }
        }
        public string getFormattedMessage(int jobType,int errCode,String codeExt,String message)
        {
            // Fills the @message and @codeExt placeholders; a template without them comes back
            // unchanged, and a null argument simply removes its placeholder. Example: a template
            // ending "(@message)" with message "disk full" ends "(disk full)".
            return getMessage(jobType,errCode).Replace("@message", message).Replace("@codeExt",codeExt);
        }
        public WarnObstacleLevel getLevel(int jobType, int errCode)
        {
            // Unlike getMessage, this throws KeyNotFoundException when the job type or code is
            // missing.
            return Messages[(WarnObstacleJobType)jobType][errCode].Level;
        }

        /// <summary>
        /// The lazily built default table, shared by every caller of getDefault.
        /// </summary>
        private static WarnObstacleMessage _default;
        
        /// <summary>
        /// On a static method, Synchronized locks on the type, so concurrent first calls build the
        /// table only once.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static WarnObstacleMessage getDefault()
        {
            // Later calls return this same instance, so a change any caller makes to its Messages
            // is seen by all callers.
            if (_default != null)
            {
                return _default;
            }

            // _default is assigned before the table is filled. Other callers are held off by the
            // lock until the method returns, so they never see a partly filled table.
            _default=new WarnObstacleMessage();
            _default.Messages = new XMLDictionary<WarnObstacleJobType, XMLDictionary<int, WarnObstacleSet>>();

                //イベントログ読み込み障害
                XMLDictionary<int, WarnObstacleSet> eventsurveillant = new XMLDictionary<int, WarnObstacleSet>();
                eventsurveillant.Add(-1, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="プログラムエラー（一時ファイルの書き出しに失敗）"});
                eventsurveillant.Add(-2, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="イベントログの読み込みに失敗しました。"});
                eventsurveillant.Add(-3, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="一時ファイルの書き出しに失敗しました。"});
                eventsurveillant.Add(-4, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="一時ファイルの書き出しに失敗しました。（保存先の空き容量不足）"});
                _default.Messages.Add(WarnObstacleJobType.EventSurveillant,eventsurveillant);
            
                //ログデータ登録障害
                XMLDictionary<int, WarnObstacleSet> dataregiste = new XMLDictionary<int, WarnObstacleSet>();
                dataregiste.Add(-1, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="プログラムエラー（ログデータの登録に失敗）"});
                dataregiste.Add(-2, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="一時ファイルの読み込みに失敗しました。"});
                dataregiste.Add(-3, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="ログデータの登録に失敗しました。"});
                dataregiste.Add(-4, new WarnObstacleSet{Level=WarnObstacleLevel.Warn,Message="一時ファイルの読み込みに失敗しました。（@message）"});
                dataregiste.Add(-5, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="一時ファイル保存先へのアクセスに失敗しました。（@message）"});
                dataregiste.Add(-6, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="一時ファイル保存先リンクファイルの読み込みに失敗しました。（@message）"});
                _default.Messages.Add(WarnObstacleJobType.DataRegister,dataregiste);
            
                //アクセス検知データ登録障害
                XMLDictionary<int, WarnObstacleSet> MonitoringDetect = new XMLDictionary<int, WarnObstacleSet>();
                MonitoringDetect.Add(-1, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="プログラムエラー（検知データの登録に失敗）"});
                MonitoringDetect.Add(-2, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="検知データの登録に失敗しました。"});
                _default.Messages.Add(WarnObstacleJobType.MonitoringDetect,MonitoringDetect);
            
                //アーカイブ障害
                XMLDictionary<int, WarnObstacleSet> TableBackup = new XMLDictionary<int, WarnObstacleSet>();
                TableBackup.Add(-1, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="アーカイブの作成に失敗しました。"});
                TableBackup.Add(-2, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="アーカイブの作成に失敗しました。"});
                _default.Messages.Add(WarnObstacleJobType.TableBackup,TableBackup);
            
                //アーカイブ復元障害
                XMLDictionary<int, WarnObstacleSet> TableRestore = new XMLDictionary<int, WarnObstacleSet>();
                TableRestore.Add(-1, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="アーカイブの復元に失敗しました。"});
                TableRestore.Add(-2, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="アーカイブの復元に失敗しました。"});
                // Here positive codes carry success texts at the lowest level, so the restore mail
                // can open with a success line.
                TableRestore.Add(1, new WarnObstacleSet{Level=WarnObstacleLevel.Min,Message="アーカイブの復元が正常に完了しました。"});
                TableRestore.Add(2, new WarnObstacleSet{Level=WarnObstacleLevel.Min,Message="アーカイブの復元が正常に完了しました。"});
                _default.Messages.Add(WarnObstacleJobType.TableRestore,TableRestore);
            
                //環境チェック
                XMLDictionary<int, WarnObstacleSet> EnvironmentCheck = new XMLDictionary<int, WarnObstacleSet>();
                // These entries are keyed with the CODE_ constants rather than literals, so they
                // stay in step with those fields.
                EnvironmentCheck.Add(CODE_AuditSharePolicy, new WarnObstacleSet{Level=WarnObstacleLevel.Error,Message="Windowsの監査設定「詳細なファイル共有の監査」が有効ではありません。"});
                EnvironmentCheck.Add(CODE_EventLogSize, new WarnObstacleSet{Level=WarnObstacleLevel.Warn,Message="Windowsイベントログの「ログ最大サイズ」が小さすぎます。@message以上にしてください。"});
                EnvironmentCheck.Add(CODE_EventLogWriteType, new WarnObstacleSet{Level=WarnObstacleLevel.Warn,Message="Windowsイベントログの設定が「イベントを上書きしない（ログを手動で消去）」になっています。"});
                EnvironmentCheck.Add(CODE_DB_Dir_Free, new WarnObstacleSet { Level = WarnObstacleLevel.Warn, Message = "データベース保存先の空き容量が少なくなっています。" });
                EnvironmentCheck.Add(CODE_Arc_Dir_Free, new WarnObstacleSet { Level = WarnObstacleLevel.Warn, Message = "アーカイブ保存先の空き容量が少なくなっています。" });
                EnvironmentCheck.Add(CODE_DB_Dir_NotFound, new WarnObstacleSet { Level = WarnObstacleLevel.Error, Message = "データベース保存先に接続できませんでした。" });
                EnvironmentCheck.Add(CODE_Arc_Dir_NotFound, new WarnObstacleSet { Level = WarnObstacleLevel.Error, Message = "アーカイブ保存先に接続できませんでした。" });
                EnvironmentCheck.Add(CODE_AuditWinLogonPolicy, new WarnObstacleSet { Level = WarnObstacleLevel.Warn, Message = "Windowsの監査設定「ログオンの監査」が有効ではありません。" });
                EnvironmentCheck.Add(CODE_Mail_MailServer, new WarnObstacleSet { Level = WarnObstacleLevel.Warn, Message = "送信用メールサーバーが設定されていません。" });
                EnvironmentCheck.Add(CODE_Mail_MailTo, new WarnObstacleSet { Level = WarnObstacleLevel.Warn, Message = "管理者用メールアドレスが設定されていません。" });
                EnvironmentCheck.Add(CODE_Tmp_Dir_Free, new WarnObstacleSet { Level = WarnObstacleLevel.Warn, Message = "一時ファイル保存先の空き容量が少なくなっています。" });
                EnvironmentCheck.Add(CODE_Tmp_Dir_NotFound, new WarnObstacleSet { Level = WarnObstacleLevel.Error, Message = "一時ファイル保存先に接続できませんでした。" });
                EnvironmentCheck.Add(CODE_CSV_Dir_Free, new WarnObstacleSet { Level = WarnObstacleLevel.Warn, Message = "CSV出力先の空き容量が少なくなっています。" });
                EnvironmentCheck.Add(CODE_CSV_Dir_NotFound, new WarnObstacleSet { Level = WarnObstacleLevel.Error, Message = "CSV出力先に接続できませんでした。" });
                _default.Messages.Add(WarnObstacleJobType.EnvironmentCheck,EnvironmentCheck);


                //日報
                XMLDictionary<int, WarnObstacleSet> DairyReport = new XMLDictionary<int, WarnObstacleSet>();
                DairyReport.Add(-1, new WarnObstacleSet { Level = WarnObstacleLevel.Warn, Message = "登録されたイベントログが0件でした。正しく動作していない可能性があります。" });
                DairyReport.Add(RET_CODE_DB_ERROR, new WarnObstacleSet { Level = WarnObstacleLevel.Error, Message = "データベースに接続できませんでした。" });
                _default.Messages.Add(WarnObstacleJobType.DairyReport, DairyReport);

                //ユーザ所属グループ取得障害
                XMLDictionary<int, WarnObstacleSet> UserBelongGroup = new XMLDictionary<int, WarnObstacleSet>();
                UserBelongGroup.Add(-1, new WarnObstacleSet { Level = WarnObstacleLevel.Error, Message = "ユーザ所属グループ一覧の取得に失敗しました。" });
                _default.Messages.Add(WarnObstacleJobType.UserBelongGroup, UserBelongGroup);


                //DBデータ破損障害
                XMLDictionary<int, WarnObstacleSet> DBDamageError = new XMLDictionary<int, WarnObstacleSet>();
                DBDamageError.Add(-1, new WarnObstacleSet { Level = WarnObstacleLevel.Error, Message = "ログデータのインデックスが破損しています。" });
                _default.Messages.Add(WarnObstacleJobType.DBDamageError, DBDamageError);


                //インデックス削除障害
                XMLDictionary<int, WarnObstacleSet> RestorationInit = new XMLDictionary<int, WarnObstacleSet>();
                // Both the success and failure texts for index deletion use level Min.
                // getRestorationInit decides the error state from the sign of the code, not from
                // this level.
                RestorationInit.Add(10, new WarnObstacleSet { Level = WarnObstacleLevel.Min, Message = "インデックスの削除が正常に完了しました。" });
                RestorationInit.Add(-10, new WarnObstacleSet { Level = WarnObstacleLevel.Min, Message = "インデックスの削除に失敗しました。" });
                _default.Messages.Add(WarnObstacleJobType.RestorationInit, RestorationInit);

                //インデックス再作成
                XMLDictionary<int, WarnObstacleSet> JobType = new XMLDictionary<int, WarnObstacleSet>();
                // Index re-creation uses -100 for failure and 100 for success, both at level Min.
                // getRestorationReIndex likewise judges the outcome by the sign.
                JobType.Add(-100, new WarnObstacleSet { Level = WarnObstacleLevel.Min, Message = "インデックスの作成に失敗しました。" });
                JobType.Add(100, new WarnObstacleSet { Level = WarnObstacleLevel.Min, Message = "インデックスの作成が正常に完了しました。" });
                _default.Messages.Add(WarnObstacleJobType.RestorationReIndex, JobType);

                //CSV出力障害
                XMLDictionary<int, WarnObstacleSet> CSVOutput = new XMLDictionary<int, WarnObstacleSet>();
                CSVOutput.Add(-1, new WarnObstacleSet { Level = WarnObstacleLevel.Error, Message = "CSV出力に失敗しました。" });
                _default.Messages.Add(WarnObstacleJobType.CSVOutput, CSVOutput);

                //アーカイブ削除
            XMLDictionary<int, WarnObstacleSet> ArchiveDelete = new XMLDictionary<int, WarnObstacleSet>();
            ArchiveDelete.Add(-1, new WarnObstacleSet { Level = WarnObstacleLevel.Error, Message = "アーカイブの削除に失敗しました。" });
            ArchiveDelete.Add(-2, new WarnObstacleSet { Level = WarnObstacleLevel.Error, Message = "アーカイブの削除に失敗しました。" });

            _default.Messages.Add(WarnObstacleJobType.ArchiveDelete, ArchiveDelete);

            //異常終了検知
            XMLDictionary<int, WarnObstacleSet> LogImportChecker = new XMLDictionary<int, WarnObstacleSet>();
            LogImportChecker.Add(-1, new WarnObstacleSet { Level = WarnObstacleLevel.Error, Message = "一時ファイル保存先のファイルがデータベースに登録できていません。" });
            LogImportChecker.Add(-2, new WarnObstacleSet { Level = WarnObstacleLevel.Error, Message = "Windowsイベントログを一時ファイルに書き出す処理が稼働していません。" });
            _default.Messages.Add(WarnObstacleJobType.LogImportChecker, LogImportChecker);

            return _default;
        }

        /// <summary>
        /// Returns this same instance, so the result shares all state with the object it was called
        /// on.
        /// </summary>
        public object copyObj()
        {
            return this;
        }

        [Serializable]
        public class WarnObstacleSet
        {
            public String Message { get; set; }
            public WarnObstacleLevel Level { get; set; }
            public WarnObstacleSet() { }
            public WarnObstacleSet(String msg, WarnObstacleLevel level)
            {
                this.Message = msg;
                this.Level = level;
            }
        }

        public String getRecordMessage(WarnObstacleBean wob)
        {
            StringBuilder str = new StringBuilder();
            // Produces one line: the level's display name in 【】, then the occurrence time, a
            // space, and the template filled from the record's code extension and message.
            str.AppendFormat("【{0}】", WarnObstacleLevelExt.DisplayName(wob.Level));
            str.Append(MessageUtil.toDateTimeStr(wob.occurr_date)).Append(" ");
            str.Append(getFormattedMessage(wob.job_type, wob.ret_code, wob.code_ext, wob.message));
            return str.ToString();
        }

        public MessageData getWarnObstacle(List<WarnObstacleBean> beans)
        {
            MessageData md = new MessageData();
            md.Subject = MessageUtil.createSubject("VVAULT AUDIT システム通知メール");
            StringBuilder str = new StringBuilder();
            // Starts below any real level, so after the loop it holds the highest level among the
            // records. With an empty list it stays -1 and the body is empty.
            int level = -1;
            foreach (WarnObstacleBean wob in beans)
            {
                str.AppendLine(getRecordMessage(wob));
                level = wob.level > level ? wob.level : level;
            }
            // The leading "the following problems occurred" line is added only when some record's
            // level is above 50.
            if (level > 50)
            {
                str.Insert(0, "下記の問題が発生しました。\r\n");
            }
            md.Body = str.ToString();
            md.EventID = 100;
            // The highest level also chooses the event-log entry type. Event ID 100 marks this
            // general notice.
            md.EventType = WarnObstacleLevelExt.ToEventLogType((WarnObstacleLevel)level);
            return md;
        }

        /// <summary>
        /// getCSVOutput splits each message line on this separator, so any code that writes those
        /// messages must use the same string.
        /// </summary>
        public const string CSVOutputMessageSeparater = " : ";

        /// <summary>
        /// バックアップの結果を通知するメールを作成
        /// </summary>
        /// <param name="beans">バックアップの出力結果</param>
        /// <param name="baseDate">バックアップの開始時刻</param>
        /// <param name="causeDate">バックアップの終了時刻</param>
        /// <returns>送信用メール</returns>
        public MessageData getBackup(List<WarnObstacleBean> beans, DateTime baseDate, DateTime causeDate)
        {
            MessageData md = new MessageData();
            StringBuilder str = new StringBuilder();

            // The opening line is the table text for job type 3 and the first record's code, so
            // the first record sets the headline for the whole mail.
            str.AppendLine(getMessage(3, beans[0].ret_code));

            str.AppendLine();
            str.Append(@"処理開始時刻 ： ").AppendLine(MessageUtil.toDateTimeStr(baseDate));

            str.AppendLine();
            StringBuilder okList = new StringBuilder();
            StringBuilder ngList = new StringBuilder();
            int level = -1;

            foreach (WarnObstacleBean wb in beans)
            {
                // Codes -1 and 1 put the converted table name in the first list, and -2 and 2 in
                // the second. Any other code joins neither list but still counts toward the level.
                switch (wb.ret_code)
                {
                    case -1:
                    case 1:
                        okList.Append(" ").Append(MessageUtil.convTableName(wb.code_ext)).AppendLine();
                        break;
                    case -2:
                    case 2:
                        ngList.Append(" ").Append(MessageUtil.convTableName(wb.code_ext)).AppendLine();
                        break;
                }
                level = wb.level > level ? wb.level : level;
            }
            // A heading is written only when its list is non-empty, so a run with only one kind of
            // table shows a single section.
            if (okList.Length > 0)
            {
                str.AppendLine(@"【ログデータ】");
                str.AppendLine(okList.ToString());
            }
            if (ngList.Length > 0)
            {
                str.AppendLine(@"【アクセス検知データ】");
                str.AppendLine(ngList.ToString());
            }

            str.AppendLine();
            str.Append(@"処理完了時刻 ： ").AppendLine(MessageUtil.toDateTimeStr(causeDate));

            str.AppendLine();
            // Only a highest level of exactly 100 counts as an error. The error case rebuilds the
            // text so the problem line comes first, then appends a pointer to the Viewer's warning
            // report.
            bool isError = level == 100;
            if (isError)
            {
                str = new StringBuilder()
                    .AppendLine(@"下記の問題が発生しました。")
                    .AppendLine().Append(str);
                str.AppendLine(@"詳細については、VVAULT AUDIT Viewerの警告障害レポートをご確認ください。");
            }
            md.Subject = MessageUtil.createSubject("VVAULT AUDIT アーカイブ作成処理完了メール",isError);
            md.Body = str.ToString();
            // Event ID 200 is fixed here whatever the outcome. getCSVOutput uses the same ID.
            md.EventID = 200;
            md.EventType = WarnObstacleLevelExt.ToEventLogType((WarnObstacleLevel)level);
            return md;
        }

        /// <summary>
        /// リストアの結果を通知するメールを作成
        /// </summary>
        /// <param name="beans">リストアの出力結果</param>
        /// <param name="baseDate">リストアの開始時刻</param>
        /// <param name="causeDate">リストアの終了時刻</param>
        /// <returns>送信用メール</returns>
        public MessageData getRestore(List<WarnObstacleBean> beans, DateTime baseDate, DateTime causeDate)
        {
            MessageData md = new MessageData();
            StringBuilder str = new StringBuilder();
            // Same layout and sorting as getBackup, with job type 4 for the headline. Only the
            // subject and the event ID differ: 301 on error, 300 otherwise.
            str.AppendLine(getMessage(4, beans[0].ret_code));
            str.AppendLine();
            str.Append(@"処理開始時刻 ： ").AppendLine(MessageUtil.toDateTimeStr(baseDate));

            str.AppendLine();
            StringBuilder okList = new StringBuilder();
            StringBuilder ngList = new StringBuilder();
            int level = -1;
            foreach (WarnObstacleBean wb in beans)
            {
                switch (wb.ret_code)
                {
                    case -1:
                    case 1:
                        okList.Append(" ").Append(MessageUtil.convTableName(wb.code_ext)).AppendLine();
                        break;
                    case -2:
                    case 2:
                        ngList.Append(" ").Append(MessageUtil.convTableName(wb.code_ext)).AppendLine();
                        break;
                }
                level = wb.level > level ? wb.level : level;
            }
            if (okList.Length > 0)
            {
                str.AppendLine(@"【ログデータ】");
                str.AppendLine(okList.ToString());
            }
            if (ngList.Length > 0)
            {
                str.AppendLine(@"【アクセス検知データ】");
                str.AppendLine(ngList.ToString());
            }
            str.AppendLine();
            str.Append(@"処理完了時刻 ： ").AppendLine(MessageUtil.toDateTimeStr(causeDate));
            
            str.AppendLine();
            bool isError = level == 100;
            if (isError)
            {
                str = new StringBuilder()
                    .AppendLine(@"下記の問題が発生しました。")
                    .AppendLine().Append(str);
                str.AppendLine(@"詳細については、VVAULT AUDIT Viewerの警告障害レポートをご確認ください。");
            }
            md.Subject = MessageUtil.createSubject("VVAULT AUDIT 復元処理完了メール",isError);
            md.Body = str.ToString();
            md.EventID = isError?301:300;
            md.EventType = WarnObstacleLevelExt.ToEventLogType((WarnObstacleLevel)level);
            return md;
        }

        /// <summary>
        /// インデックス削除情報を通知するメールを作成
        /// </summary>
        /// <param name="beans">インデックス削除情報</param>
        /// <param name="baseDate">処理の開始時刻</param>
        /// <param name="causeDate">処理の終了時刻</param>
        /// <returns>送信用メール</returns>
        public MessageData getRestorationInit(List<WarnObstacleBean> beans, DateTime baseDate, DateTime causeDate)
        {
            MessageData md = new MessageData();
            StringBuilder str = new StringBuilder();
            // The headline comes from job type 10 and the first record's code.
            str.AppendLine(getMessage(10, beans[0].ret_code));
            str.AppendLine();
            str.Append(@"処理開始時刻 ： ").AppendLine(MessageUtil.toDateTimeStr(baseDate));

            str.Append(@"処理完了時刻 ： ").AppendLine(MessageUtil.toDateTimeStr(causeDate));

            str.AppendLine();

            // Only the first record's sign matters. No list is built, so any later records are
            // ignored, and the start and end times sit on adjacent lines.
            bool isError = beans[0].ret_code<0 ;
            if (isError)
            {
                str = new StringBuilder()
                       .AppendLine(@"下記の問題が発生しました。")
                       .AppendLine().Append(str);
                str.AppendLine("関連プロセスの終了に失敗、または関連ファイルの削除に失敗した可能性があります。");
                str.AppendLine("サーバーを再起動してみてください。※次回起動時に再度削除処理が実行されます。");
                str.AppendLine("再びこのメールが届く場合は、テクニカルサポートへお問合せください。");
            }
            else
            {
                // On success, the body tells the reader to log into the viewer and create the
                // index.
                str.AppendLine("VAビューアーにログインし、インデックスを作成してください。");
            }
            md.Subject = MessageUtil.createSubject("VVAULT AUDIT インデックス削除完了メール",isError);
            md.Body = str.ToString();
            md.EventID = isError?601:600;
            // The event type is chosen directly here rather than through the level, because the
            // table gives both outcomes level Min.
            md.EventType = isError ? EventLogEntryType.Error : EventLogEntryType.Information;
            return md;
        }

        public MessageData getRestorationReIndex(List<WarnObstacleBean> beans,DateTime baseDate, DateTime causeDate)
        {
            MessageData md = new MessageData();
            StringBuilder str = new StringBuilder();
            // The headline comes from job type 11 and the first record's code, so a mixed run
            // opens with whatever the first record reported.
            str.AppendLine(getMessage(11, beans[0].ret_code));

            str.AppendLine();
            str.Append(@"処理開始時刻 ： ").AppendLine(MessageUtil.toDateTimeStr(baseDate));

            str.AppendLine();
            StringBuilder list = new StringBuilder();
            bool isError = false;
            foreach (WarnObstacleBean wb in beans)
            {
                // Every record is listed whatever its code, and any negative code marks the whole
                // run as failed.
                list.Append(" ").Append(MessageUtil.convTableName(wb.code_ext)).AppendLine();
                if (!isError && wb.ret_code<0)
                {
                    isError=true;
                }
            }
            if (list.Length > 0)
            {
                str.AppendLine(@"【ログデータ】");
                str.AppendLine(list.ToString());
            }
            str.AppendLine();
            str.Append(@"処理完了時刻 ： ").AppendLine(MessageUtil.toDateTimeStr(causeDate));

            str.AppendLine();
            // Starts at Min and becomes Error only when a failure was seen, and that value alone
            // chooses the event-log type. Event IDs are 610 for success and 611 for failure.
            WarnObstacleLevel wl = WarnObstacleLevel.Min;
            if (isError)
            {
                str = new StringBuilder()
                    .AppendLine(@"下記の問題が発生しました。")
                    .AppendLine().Append(str);
                str.AppendLine("DBデータ保存先への接続や空き容量に問題ないか確認し、再実行してください。");
                str.AppendLine("再びこのメールが届く場合は、テクニカルサポートへお問合せください。");
                wl = WarnObstacleLevel.Error;
            }
            md.Subject = MessageUtil.createSubject("VVAULT AUDIT インデックス作成完了メール",isError);
            md.Body = str.ToString();
            
            md.EventID = isError?611:610;
            md.EventType = WarnObstacleLevelExt.ToEventLogType(wl);
            return md;
        }

        public MessageData getCSVOutput(List<WarnObstacleBean> beans, DateTime baseDate, DateTime causeDate)
        {
            MessageData md = new MessageData();

            int level = -1;

            StringBuilder str = new StringBuilder();
            // The headline comes from job type 12 and the first record's code.
            str.AppendLine(getMessage(12, beans[0].ret_code));

            str.AppendLine();
            str.Append(@"処理開始時刻 ： ").AppendLine(MessageUtil.toDateTimeStr(baseDate));

            str.AppendLine();
            foreach (WarnObstacleBean wb in beans)
            {
                // Only records with code -1 and non-empty text add lines. The message is split on
                // CRLF, and each line adds its first " : "-separated part. For example, "a.csv :
                // access denied" adds just "a.csv".
                if(wb.ret_code==-1 && !String.IsNullOrEmpty(wb.message)){
                    foreach(String f in wb.message.Split(new String[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries)){


                    String[] data=f.Split(new String[]{CSVOutputMessageSeparater},StringSplitOptions.RemoveEmptyEntries);


                    str.AppendLine(data[0]);

                    }
                }
                
                // The level is tracked over all records, including those that added no lines, and
                // decides the error framing below.
                level = wb.level > level ? wb.level : level;
                
            }

            str.AppendLine();
            str.Append(@"処理完了時刻 ： ").AppendLine(MessageUtil.toDateTimeStr(causeDate));

            str.AppendLine();
            bool isError = level == 100;
            if (isError)
            {
                str = new StringBuilder()
                    .AppendLine(@"下記の問題が発生しました。")
                    .AppendLine().Append(str);
                str.AppendLine(@"詳細については、VVAULT AUDIT Viewerの警告障害レポートをご確認ください。");
            }
            md.Subject = MessageUtil.createSubject("VVAULT AUDIT CSV出力処理完了メール",isError);
            md.Body = str.ToString();
            md.EventID = 200;
            md.EventType = WarnObstacleLevelExt.ToEventLogType((WarnObstacleLevel)level);
            return md;
        }

        public MessageData getArchiveDelete(List<WarnObstacleBean> beans, DateTime baseDate, DateTime causeDate)
        {
            MessageData md = new MessageData();

            StringBuilder str = new StringBuilder();
            // The headline comes from job type 13 and the first record's code.
            str.AppendLine(getMessage(13, beans[0].ret_code));

            str.AppendLine();
            str.Append(@"処理開始時刻 ： ").AppendLine(MessageUtil.toDateTimeStr(baseDate));

            str.AppendLine();
            StringBuilder okList = new StringBuilder();
            StringBuilder ngList = new StringBuilder();
            foreach (WarnObstacleBean wb in beans)
            {
                // Code -1 goes to the first list and -2 to the second, and each entry shows the
                // record's raw message rather than a converted table name. Other codes are
                // dropped.
                switch (wb.ret_code)
                {
                    case -2:
                        ngList.AppendLine(" " + wb.message);
                        break;
                    case -1:
                        okList.AppendLine(" " + wb.message);
                        break;
                }
            }
            if (okList.Length > 0)
            {
                str.AppendLine(@"【ログデータ】");
                str.AppendLine(okList.ToString());

                str.AppendLine();

            }
            if (ngList.Length > 0)
            {
                str.AppendLine(@"【アクセス検知データ】");
                str.AppendLine(ngList.ToString());

                str.AppendLine();
            }


            str.AppendLine();
            str.Append(@"処理完了時刻 ： ").AppendLine(MessageUtil.toDateTimeStr(causeDate));

            str.AppendLine();
            // The problem header, the Viewer pointer, the error subject and the Error event type
            // are applied whatever the records contain, so this mail always reads as a failure
            // notice with event ID 700.
            str = new StringBuilder()
                    .AppendLine(@"下記の問題が発生しました。")
                    .AppendLine().Append(str);
                str.AppendLine(@"詳細については、VVAULT AUDIT Viewerの警告障害レポートをご確認ください。");
            
            md.Subject = MessageUtil.createSubject("VVAULT AUDIT アーカイブ削除処理完了メール", true);
            md.Body = str.ToString();
            md.EventID = 700;
            md.EventType = WarnObstacleLevelExt.ToEventLogType(WarnObstacleLevel.Error); 
            return md;
        }

       

    }
}
