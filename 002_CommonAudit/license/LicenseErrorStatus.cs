/*
 * Lists license check results as unsigned codes 0 to 13. Each primary name carries a
 * LisenceErrMsgAttribute message text, and alias names after them map onto the same codes.
 */
namespace Common.license
{
    public enum LicenseErrorStatus : uint
    {
        /// <summary>
        /// Zero means no error, and each value from 1 to 13 names one failed check.
        /// </summary>
        [LisenceErrMsgAttribute("エラーがありません")]
        None = 0,
        [LisenceErrMsgAttribute("Extraデータの整合性に問題があります")]
        InvalidExtraData = 1,
        [LisenceErrMsgAttribute("Extraデータ有効期限範囲外です")]
        OutOfRangeExtraData = 2,
        [LisenceErrMsgAttribute("ノードIDが不正です")]
        InvalidNode = 3,
        [LisenceErrMsgAttribute("Statusデータの整合性に問題があります")]
        InvalidStatus = 4,
        [LisenceErrMsgAttribute("最終チェック日が取得できませんでした")]
        DisappearLastCheckDate = 5,
        [LisenceErrMsgAttribute("確認期間最終日が取得できませんでした")]
        DisappearLastConfirmDate = 6,
        [LisenceErrMsgAttribute("警告期間最終日が取得できませんでした")]
        DisappearLastWarnDate = 7,
        [LisenceErrMsgAttribute("最終チェック日が確認期間最終日より大きい")]
        InvalidLastCheckDateFromConfirm = 8,
        [LisenceErrMsgAttribute("最終チェック日が警告期間最終日より大きい")]
        InvalidLastCheckDateFromWarn = 9,
        [LisenceErrMsgAttribute("確認期間最終日が警告期間最終日より大きい")]
        InvalidLastConfirmDate = 10,
        [LisenceErrMsgAttribute("Defaultデータの整合性に問題があります")]
        InvalidDefaultData = 11,
        [LisenceErrMsgAttribute("Defaultデータ有効期限範囲外です")]
        OutOfRangeDefaultData = 12,
        [LisenceErrMsgAttribute("ライセンスファイルが不正です")]
        InvalidLicenseFile = 13,

        // エージェント（LicenseManager）とLicenseInfoBeanが使う名前
        NORMAL = None,
        /// <summary>
        /// The aliases add no codes and carry no message attribute. NORMAL and SUCCESS both equal
        /// None (0), and INVALID_NODEID and NODE_NOT_MATCH both equal InvalidNode (3), so a stored
        /// code cannot show which alias produced it.
        /// </summary>
        SUCCESS = None,
        EXTRA_DAT = InvalidExtraData,
        EXPIRE_LICENSE = OutOfRangeExtraData,
        INVALID_NODEID = InvalidNode,
        NODE_NOT_MATCH = InvalidNode,
        STATUS_DAT = InvalidStatus,
        UNSUPPORTED_STATUS_SAVE_TIME = DisappearLastCheckDate,
        UNSUPPORTED_LICENSE_START_DATE = DisappearLastConfirmDate,
        UNSUPPORTED_LICENSE_END_DATE = DisappearLastWarnDate,
        NEXT_BOOT_DATE = InvalidLastCheckDateFromConfirm,
        NEXT_BOOT_DATE_END = InvalidLastCheckDateFromWarn,
        START_END_DATE = InvalidLastConfirmDate,
        DEFAULT_DAT = InvalidDefaultData,
        EXPIRE_DEFAULT_LICENSE = OutOfRangeDefaultData,
        /// <summary>
        /// NO_USE_LICENSE is 13, the highest code, so every name here falls within 0..13.
        /// </summary>
        NO_USE_LICENSE = InvalidLicenseFile
    }
}
