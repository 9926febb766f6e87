/*
 * Turns a block status into the Japanese label shown for it.
 */
using Common.eventlog;
using Common.license;

namespace Bravolia.Audit
{
    public static class AttackDetectionStatusExtensions
    {
        public static string DisplayName(this AttackDetectionBlockStatus status)
        {
            switch (status)
            {
                // Wait and any unlisted value both give an empty string, so the label alone cannot
                // tell them apart.
                case AttackDetectionBlockStatus.Wait:
                    return "";
                case AttackDetectionBlockStatus.NotBlock:
                    return "除外";
                case AttackDetectionBlockStatus.Block:
                    return "ブロック";
                case AttackDetectionBlockStatus.BlockFailure:
                    return "ブロック失敗";
                case AttackDetectionBlockStatus.Error:
                    return "ブロック異常";
                default:
                    return "";
            }
        }
    }
}
