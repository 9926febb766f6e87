namespace Common
{
    /// <summary>
    /// アクセス監視
    /// </summary>
    public static class AccessMonitoringUtil
    {
        /// <summary>「現在の」検知件数を数える時間（時）。ビューアーの検知件数（WCFServiceLocal）と同じ4時間</summary>
        public const int DETECT_HOUR = 4;
    }
}
