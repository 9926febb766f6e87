/*
 * Holds one abnormal-detection setting: a filesystem access list, a minute count and a threshold.
 */
using Bravolia.Audit.DB;
using Common.eventlog;

namespace Bravolia.Audit
{
    public class AbnormalDetectionSetting
    {
        public FilesystemAccessList FSAccess { get; set; }
        public int DetectMinute { get; set; }
        public int Threshold { get; set; }
    }
}
