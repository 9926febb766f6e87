/*
 * Records a job type's warnings and failures and mails those this instance added. add skips a code
 * whose job type, code and extension are already open in the database, so it is neither stored
 * again nor mailed. delete resolves warnings in the database only. The expected order is add
 * during a run, then sendMail, then init before the next period. The static IsDBWrite switch is
 * shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bravolia.Audit.DB;
using Bravolia.Audit.Message;
using Common;

namespace Bravolia.Audit
{
    /// <summary>
    /// ジョブの警告・障害を warn_obstacle に登録・解消し、このインスタンスで登録したものを通知する。
    /// 同じジョブ種別・コード・拡張コードの警告は1件だけ登録する（解消すると warn_obstacle_log へ移る）
    /// </summary>
    public class WarnObstacleManager
    {
        /// <summary>DBへ書き込むか（PostgreSQL 停止中は false）</summary>
        public static bool IsDBWrite { get; set; } = true;

        private readonly WarnObstacleJobType jobType;
        /// <summary>
        /// Only beans this instance added since the last init; sendMail builds its message from
        /// this list.
        /// </summary>
        private readonly List<WarnObstacleBean> added = new List<WarnObstacleBean>();

        public WarnObstacleManager(WarnObstacleJobType jobType)
        {
            this.jobType = jobType;
        }

        /// <summary>
        /// Lets callers pass a job type as a plain int, such as AgentConstant.JobType_EnvCheck.
        /// </summary>
        public WarnObstacleManager(int jobType)
            : this((WarnObstacleJobType)jobType)
        {
        }

        /// <summary>このインスタンスで新たに登録した件数</summary>
        public int Count
        {
            get { return added.Count; }
        }

        public void add(int code)
        {
            add(code, "", "");
        }

        public void add(int code, string codeExt, string message)
        {
            // The bean is built first so its extension is already normalized: a null codeExt
            // becomes "" and matches an existing "" entry.
            WarnObstacleBean bean = createBean(code, codeExt, message);
            if (IsDBWrite)
            {
                using (AuditDBManager db = new AuditDBManager())
                {
                    // A matching open warning ends the call early, so it is neither stored again
                    // nor added to the list and will not be mailed by this instance.
                    if (db.getWarnObstacleList(false).Any(w => w.job_type == bean.job_type && w.ret_code == code && w.code_ext == bean.code_ext)) return;
                    db.addRecord(bean);
                }
            }
            // When IsDBWrite is false there is no duplicate check, so adding the same code twice
            // puts it in the list twice.
            added.Add(bean);
        }

        /// <summary>このジョブ種別の警告をすべて解消する</summary>
        public void delete()
        {
            delete(null, null);
        }

        public void delete(int code)
        {
            delete(code, null);
        }

        /// <summary>コードの警告を解消する（codeExt が空ならそのコードのすべて）</summary>
        public void delete(int? code, string codeExt)
        {
            // While DB writes are off, delete does nothing and the warnings stay open.
            if (!IsDBWrite) return;
            using (AuditDBManager db = new AuditDBManager())
            {
                db.deleteWarnObstacle(jobType, code, codeExt);
            }
        }

        /// <summary>このインスタンスで登録した警告を通知する</summary>
        public void sendMail()
        {
            // With nothing added, no mail is sent.
            if (added.Count == 0) return;
            send(WarnObstacleMessage.getDefault().getWarnObstacle(added));
        }

        /// <summary>処理期間（start～end）の結果として、このインスタンスで登録したものを通知する</summary>
        public void sendMail(DateTime? start, DateTime? end)
        {
            if (added.Count == 0) return;
            WarnObstacleMessage messages = WarnObstacleMessage.getDefault();
            // A null start falls back to the earliest occurr_date in the list; e.g. beans at 02:05
            // and 02:10 give from = 02:05.
            DateTime from = start ?? added.Min(w => w.occurr_date);
            // A null end means now.
            DateTime to = end ?? DateTime.Now;
            switch (jobType)
            {
                case WarnObstacleJobType.TableBackup: send(messages.getBackup(added, from, to)); break;
                case WarnObstacleJobType.TableRestore: send(messages.getRestore(added, from, to)); break;
                case WarnObstacleJobType.RestorationInit: send(messages.getRestorationInit(added, from, to)); break;
                case WarnObstacleJobType.RestorationReIndex: send(messages.getRestorationReIndex(added, from, to)); break;
                // Job types without their own period message get the generic warning message, and
                // from and to are not used.
                default: send(messages.getWarnObstacle(added)); break;
            }
        }

        /// <summary>DBに登録できないときに、コードの警告をそのまま通知する</summary>
        public void sendMail(DateTime? start, DateTime? end, int code)
        {
            // Builds a single bean for the code and sends it without touching the database or the
            // added list, so Count and later sendMail calls are unaffected.
            send(WarnObstacleMessage.getDefault().getWarnObstacle(new List<WarnObstacleBean> { createBean(code, "", "") }));
        }

        /// <summary>登録した警告の記録を消す（次の処理期間のため）</summary>
        public void init()
        {
            // Call after mailing, or the next sendMail resends the same warnings.
            added.Clear();
        }

        private WarnObstacleBean createBean(int code, string codeExt, string message)
        {
            // Level is looked up from the job type and code, and occurr_date is the time the bean
            // is created.
            return new WarnObstacleBean
            {
                JobType = jobType,
                ret_code = code,
                code_ext = codeExt ?? "",
                Level = WarnObstacleMessage.getDefault().getLevel((int)jobType, code),
                occurr_date = DateTime.Now,
                message = message ?? ""
            };
        }

        private static void send(MessageData md)
        {
            // The current setting is read on every send, so changes to the mail settings apply to
            // the next mail.
            AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
            // Mail server and recipients are attached only when notification mail is enabled;
            // MessageUtil.sendMail is called either way.
            if (setting.ReportMail.isSendNotifingMail) md.setMailSetting(setting.Mail, setting.ReportMail.to);
            MessageUtil.sendMail(md);
        }
    }
}
