/*
 * Gives the agent short names for the environment-check job type and its warning codes. Each
 * warning constant is an alias of a WarnObstacleMessage code. The job type is cast to int so it
 * can be passed to WarnObstacleManager's int constructor. As const fields their values are copied
 * into any assembly that uses them, so that assembly must be rebuilt when a source code changes.
 */
using Bravolia.Audit;
using Bravolia.Audit.Message;

namespace AgentService
{
    /// <summary>
    /// エージェントの定数（環境チェックの警告コードは WarnObstacleMessage の CODE_*）
    /// </summary>
    public static class AgentConstant
    {
        public const int JobType_EnvCheck = (int)WarnObstacleJobType.EnvironmentCheck;

        public const int WarnObs_AuditSetting_FileShare = WarnObstacleMessage.CODE_AuditSharePolicy;
        public const int WarnObs_AuditSetting_LogFileSize = WarnObstacleMessage.CODE_EventLogSize;
        public const int WarnObs_AuditSetting_Overwrite = WarnObstacleMessage.CODE_EventLogWriteType;
        public const int WarnObs_AuditSetting_Logon = WarnObstacleMessage.CODE_AuditWinLogonPolicy;
        /// <summary>
        /// Each folder has two codes: a _DriveSpace code for low free space and a _NotFound code
        /// for a missing folder.
        /// </summary>
        public const int WarnObs_AuditDB_DriveSpace = WarnObstacleMessage.CODE_DB_Dir_Free;
        public const int WarnObs_DBDir_NotFound = WarnObstacleMessage.CODE_DB_Dir_NotFound;
        public const int WarnObs_AuditArc_DriveSpace = WarnObstacleMessage.CODE_Arc_Dir_Free;
        public const int WarnObs_ArcDir_NotFound = WarnObstacleMessage.CODE_Arc_Dir_NotFound;
        public const int WarnObs_AuditCSV_DriveSpace = WarnObstacleMessage.CODE_CSV_Dir_Free;
        public const int WarnObs_CSVDir_NotFound = WarnObstacleMessage.CODE_CSV_Dir_NotFound;
        public const int WarnObs_AuditTmp_DriveSpace = WarnObstacleMessage.CODE_Tmp_Dir_Free;
        public const int WarnObs_TmpDir_NotFound = WarnObstacleMessage.CODE_Tmp_Dir_NotFound;
        public const int WarnObs_MailSetting = WarnObstacleMessage.CODE_Mail_MailServer;
        public const int WarnObs_ReportMailSetting = WarnObstacleMessage.CODE_Mail_MailTo;
    }
}
