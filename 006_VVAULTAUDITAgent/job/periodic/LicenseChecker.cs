/*
 * Hourly timer job that reloads the license, refreshes its status file when confirmation is due,
 * validates it and sends notice mails. reloadLicense sets Current and isLastLapse. When the
 * license has not lapsed, exec either mails a deactivation warning, throttled to once a day, for a
 * continuance license past its confirmation limit, or walks notifPtn to mail an expiry warning on
 * an exactly matching day. lastNotif and isLastLapse persist between runs so each notice is sent
 * once, and reset clears both. sendLimitWarn, sendLimitOver and sendDeActivation build the mails
 * and pass them to MessageUtil.sendMail.
 */
namespace AgentService.job.periodic
{
    using AgentService.license;
    using Common;
    using Common.http;
    using Common.license;
    using Bravolia.Audit;
    using Bravolia.Audit.Message;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    public class LicenseChecker : TimerBase
    {
        private static ILogger logger = LogManager.GetLogger();

        private static LicenseChecker instance = null;

        /// <summary>
        /// Days before expiry at which a warning mail is due, in descending order; lastNotif is the
        /// cursor into this list.
        /// </summary>
        private static List<int> notifPtn = new List<int> { 90, 60, 30, 15, 10, 5, 1 };

        /// <summary>
        /// Replaced by reloadLicense and downloadStatusDat; exec reads it.
        /// </summary>
        public LicenseInfoBean Current { get; private set; }

        /// <summary>
        /// Static, and starts at MinValue, so the first deactivation mail always passes the 24-hour
        /// check.
        /// </summary>
        private static DateTime lastSendDeActivation = DateTime.MinValue;

        /// <summary>
        /// True after a lapse; the lapse mail is sent only when this flips from false to true.
        /// </summary>
        private bool isLastLapse = default(bool);  // 前回ライセンス無効判断
        /// <summary>
        /// Index into notifPtn of the next threshold to test; it only grows until reset.
        /// </summary>
        private int lastNotif = default(int);

        private LicenseChecker()
        {
        }

        public static LicenseChecker getInstance()
        {
            if (instance == null)
                instance = new LicenseChecker();
            return instance;
        }

        public void Start()
        {
            // The first check runs 3 seconds after start, then every hour.
            DateTime datetime = DateTime.Now.AddSeconds(3);
            TimeSpan timeSpan = new TimeSpan(0, 1, 0, 0); // 指定した間隔で定期実行

            base.Start(datetime, timeSpan);

            logger.Info("Maintenance Start:" + datetime.ToString("o"));
        }

        /// <summary>
        /// Clears the notice cursor and the lapse flag, so notices can be sent again.
        /// </summary>
        public void reset()
        {
            lastNotif = 0;
            isLastLapse = false;
        }

        /// <summary>
        /// LicenseCheckを実行します。
        /// </summary>
        /// <param name="state">ステート</param>
        protected override void exec(object state)
        {
            try
            {
                reloadLicense();
                // A lapsed license gets no expiry or deactivation mail here; the lapse mail was
                // already handled in reloadLicense.
                if (!isLastLapse)
                {
                    // 期限切れでないなら、メール送信対象日をチェック
                    if (Current.ValidityDate.HasValue)
                    {
                        if (Current.EqualsType(LicenseManager.CONTINUANCE))
                        {
                            // Past the confirmation limit, a deactivation mail is sent, at most
                            // once per 24 hours.
                            if (Current.ConfirmationLimitDate < DateTime.Now)
                            {
                                sendDeActivation(Current);
                            }
                        }
                        else
                        {
                            // Days before expiry at which warnings start; 0 or less turns the
                            // warnings off.
                            int notification = Current.validity_notification_start;
                            if (notification > 0)
                            {
                                // 残り日数を算出
                                DateTime valid = Current.ValidityDate.Value;
                                // Whole days from today's midnight to the validity date; e.g.
                                // valid on the 10th and now the 1st at 15:00 gives 9.
                                int remainingDate = (int)(valid - DateTime.Now.Date).TotalDays;
                                // メール送信対象日をチェック
                                while (lastNotif < notifPtn.Count)
                                {
                                    int notify = notifPtn[lastNotif];
                                    if (notify > notification)
                                    {
                                        // 通知設定より上流の場合
                                        // 何もしない
                                    }
                                    else
                                    {
                                        // The threshold is not reached yet; the loop stops and
                                        // this index is tested again on the next run.
                                        if (remainingDate > notify)
                                        {
                                            break;
                                        }
                                        // Only an exact match sends; a threshold passed with no
                                        // run on that day is skipped without mail.
                                        if (remainingDate == notify)
                                        {
                                            // ぴったり
                                            sendLimitWarn(Current);
                                        }
                                    }
                                    lastNotif++;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("予期しないエラー", ex);
            }
        }

        /// <summary>
        /// LicensePathとStatusPathからライセンス情報を読み込む
        /// </summary>
        public void reloadLicense()
        {
            LicenseManager licenseManager = LicenseManager.getInstance();

            try
            {
                // A missing license file is tolerated; getLicenseInf in finally still builds
                // Current.
                licenseManager.loadLicenseFile();
            }
            catch (FileNotFoundException)
            {
                // ライセンスが無い場合はgetLicenseInfで
                // ライセンス無しLicenseInfを生成する。
            }
            catch (Exception ex)
            {
                logger.Error("ライセンスファイルの読み込みでエラー発生", ex);
            }
            finally
            {
                // In finally, so Current is set even when loading fails.
                Current = licenseManager.getLicenseInf<LicenseInfoBean>();
            }

            if (Current.EqualsType(LicenseManager.CONTINUANCE))
            {
                // Once NextConfirmationDate is reached, a new status file is downloaded; a failure
                // is only logged, and downloadStatusDat has already marked the update as failed.
                if (DateTime.Now.CompareTo(Current.NextConfirmationDate) >= 0)
                {
                    logger.InfoFormat("STATUS.datの更新を開始します。");
                    try
                    {
                        downloadStatusDat(Current.serial_number, Current.node_id);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("STATUS.datの更新に失敗しました。", ex);
                    }
                }
                else
                {
                    // Not due yet, so the success flag mirrors whether the manager loaded the
                    // status file.
                    Current.isSuccessfulUpdateStatusDat = licenseManager.isLoadStatus;
                }
            }

            SettingManager sm = SettingManager.getInstance();
            AgentSetting setting = sm.getSetting<AgentSetting>();
            MASetting master = sm.getSetting<MASetting>();

            try
            {
                // A lapse shows up as InvalidLicenseException from either of these calls.
                Current.LastCheckStatus = licenseManager.getValidateResult();

                Current.checkLapse(setting, master.getAllInfCacheData());
                // Still valid, so a later lapse counts as a new change and mails again.
                isLastLapse = false;
            }
            catch (InvalidLicenseException e)
            {
                logger.Error("ライセンスが失効しています: " + Current.getLapseMessage(), e);
                // The lapse mail is sent only when the state changes, not on every hourly run.
                if (!isLastLapse)
                {
                    // 切り替わり瞬間のみメールを送る
                    sendLimitOver();
                }
                isLastLapse = true;
            }
        }

        /// <summary>
        /// StatusDatを再ダウンロードし、ライセンス情報を再読込する。
        /// </summary>
        public void downloadStatusDat(string serial_number, string nodeId)
        {
            try
            {
                AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();

                // ライセンス情報を取得
                Dictionary<string, string> param = new Dictionary<string, string>();
                param.Add("licenseId", serial_number);
                // The node id is sent encrypted together with the serial number; the serial number
                // itself is sent as is.
                param.Add("nodeId", LicenseUtil.encrypt(serial_number, nodeId));

                HttpClientController ctrl = new HttpClientController();
                ctrl.setProxy(setting.WebSiteProxy);

                // The path is appended directly, so WebSiteUrl needs a trailing slash.
                string xml = ctrl.PostString(
                    setting.WebSiteUrl + "web/infist",
                    param);

                JavaXML license = new JavaXML(xml);
                string errorMsg = Utils.getErrorMsg(license);
                // An error message in the response becomes InvalidLicenseException, which the
                // catch below marks as failed and rethrows.
                if (errorMsg != null)
                    throw new InvalidLicenseException(errorMsg);

                // The text of the statusKey element is saved as UTF-8 bytes to form the new status
                // file.
                string statusKeyVal = license.getRootDict()["statusKey"].InnerText;

                LicenseManager licenseManager = LicenseManager.getInstance();
                licenseManager.saveStatusFile(Encoding.UTF8.GetBytes(statusKeyVal));

                // Current is rebuilt from the newly saved status.
                Current = licenseManager.getLicenseInf<LicenseInfoBean>();
                Current.isSuccessfulUpdateStatusDat = true;
            }
            catch (Exception)
            {
                // Marks the Current in use at that moment as failed, then rethrows so the caller
                // logs it.
                Current.isSuccessfulUpdateStatusDat = false;
                throw;
            }
        }

        /// <summary>
        /// ライセンス残り通知を送る
        /// </summary>
        /// <param name="lib"></param>
        private void sendLimitWarn(LicenseInfoBean lib)
        {
            AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
            MessageData message = new MessageData();
            message.Subject = MessageUtil.createSubject("VVAULT AUDIT ライセンス有効期限通知メール");

            // Event 400 is the expiry warning; the lapse mail uses 401 and the deactivation mail
            // 402.
            message.EventID = 400;
            message.EventType = EventLogEntryType.Warning;

            StringBuilder body = new StringBuilder();
            body.Append("本メールは、ご利用中のVVAULT AUDITから送信しています。").AppendLine();
            body.Append("ご使用いただいております下記VVAULT AUDITライセンスの有効期限が近づいております。").AppendLine();
            body.AppendLine();
            body.Append("有効期限を過ぎますと、全ての機能がご利用いただけなくなります。").AppendLine();
            body.Append("継続してご利用していただくためには、お早めの手続きをお願いいたします。").AppendLine();
            body.AppendLine();
            body.Append("なお、既にご更新頂いたにもかかわらず、行き違いにより本メールを受信された場合はご容赦願います。").AppendLine();
            body.AppendLine();
            body.Append("-----------------------------------------------------------------------------------------").AppendLine();
            body.Append("ライセンスコード：").Append(lib.license_code).AppendLine();
            body.Append("ライセンス名：").Append(lib.system_name).AppendLine();
            body.Append("ライセンス有効期限：").Append(lib.validity).AppendLine();
            body.Append("-----------------------------------------------------------------------------------------").AppendLine();
            body.AppendLine();
            body.Append("OEMライセンスの継続については取扱店からご購入ください。").AppendLine();
            body.AppendLine();
            body.Append("継続ライセンスのお求めはこちらからお願いいたします。").AppendLine();
            body.AppendFormat("{0}customers/index.php", setting.WebSiteUrl).AppendLine();
            body.AppendLine();
            body.Append("ご購入後のアクティベーションはこちらからお願いいたします。").AppendLine();
            body.AppendFormat("{0}customers/index.php?tab=license", setting.WebSiteUrl).AppendLine();
            body.AppendLine();
            body.AppendLine();
            body.Append("※本メールは送信専用メールアドレスから配信されておりますので、").AppendLine();
            body.Append("　ご返信いただいてもお答えできません。予めご了承ください。").AppendLine();

            message.Body = body.ToString();
            // The recipient is attached only when notification mail is on; otherwise the message
            // is passed on without mail settings.
            if (setting.ReportMail.isSendNotifingMail)
                message.setMailSetting(
                    setting.Mail,
                    setting.ReportMail.to);

            MessageUtil.sendMail(message);
        }

        /// <summary>
        /// ライセンス期限切れ通知を送る
        /// </summary>
        private void sendLimitOver()
        {
            AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
            MessageData message = new MessageData();
            message.Subject = MessageUtil.createSubject("VVAULT AUDIT ライセンス無効通知メール");

            message.EventID = 401;
            message.EventType = EventLogEntryType.Error;

            StringBuilder body = new StringBuilder();
            body.Append("ご利用のライセンスが失効しました。").AppendLine();
            body.AppendLine();
            body.Append("ご利用を継続される場合は、ライセンスを購入し、").AppendLine();
            body.Append("VVAULT AUDIT Viewerよりライセンス登録を行ってください。").AppendLine();

            message.Body = body.ToString();
            if (setting.ReportMail.isSendNotifingMail)
                message.setMailSetting(
                    setting.Mail,
                    setting.ReportMail.to);

            MessageUtil.sendMail(message);
        }

        private void sendDeActivation(LicenseInfoBean lib)
        {
            //24時間以内であれば送信しない
            DateTime now = DateTime.Now;
            // Throttle: with the hourly timer, a mail sent at 10:00 is not repeated until a run at
            // or after 10:00 the next day.
            if ((now - lastSendDeActivation).TotalHours < 24)
                return;

            AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
            MessageData message = new MessageData();
            message.Subject = MessageUtil.createSubject("VVAULT AUDIT 継続ライセンス有効期限通知メール");

            message.EventID = 402;
            message.EventType = EventLogEntryType.Warning;

            // The deadline is the earlier of the extra confirmation date and the validity date; a
            // null ValidityDate makes the comparison false and picks ConfirmationExtraDate.
            DateTime deadLine = lib.ConfirmationExtraDate > lib.ValidityDate ? lib.ValidityDate.Value : lib.ConfirmationExtraDate;
            StringBuilder body = new StringBuilder();
            body.Append("ライセンスの定期更新に失敗しました。").AppendLine();
            body.AppendLine();
            body.Append("本製品をインストールしたマシンからインターネットに接続できるかご確認のうえ、").AppendLine();
            body.Append("VVAULT AUDIT Viewerよりライセンス情報の「再確認」ボタンをクリックしてください。").AppendLine();
            body.AppendLine();
            // Days left counted between calendar dates; e.g. a deadline on the 20th and today the
            // 15th gives 5.
            body.Append("問題が解決されない場合、このライセンスは" + lib.confirmation_extra + "で無効になります。（残り" + ((int)(deadLine.Date - now.Date).TotalDays).ToString() + "日です。）").AppendLine();
            body.AppendLine();
            body.Append("ライセンスが無効になりますと、本製品は機能制限されますのでご注意ください。");

            message.Body = body.ToString();
            if (setting.ReportMail.isSendNotifingMail)
                message.setMailSetting(
                    setting.Mail,
                    setting.ReportMail.to);

            MessageUtil.sendMail(message);

            // Recorded only after sendMail returns, so a failed send does not start the 24-hour
            // wait.
            lastSendDeActivation = now;
        }
    }
}
