/*
 * Restoration states from none through detected damage and drop-only to all dropped.
 */
namespace Bravolia.Audit
{
    public enum RestorationStatus
    {
        None,
        DetectPgrnDamage=10,
        /// <summary>インデックス種別の変更：インデックスの削除だけを行う（AppRemoteObj.UpdateSetting）</summary>
        ONLY_DROP=20,
        AllPgrnDroped=100
    }
}
