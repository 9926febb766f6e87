namespace Common.license
{
    /// <summary>
    /// ライセンスデータストアインターフェース
    /// </summary>
    public interface ILicenseStore
    {
        /// <summary>
        /// ライセンスデータを取得する
        /// </summary>
        /// <returns></returns>
        byte[] getData();

        /// <summary>
        /// ライセンスデータをセットする
        /// </summary>
        /// <param name="data"></param>
        void setData(byte[] data);

        /// <summary>
        /// データ存在チェック
        /// </summary>
        /// <returns>真：データあり　偽：データ無し</returns>
        bool hasData();

        /// <summary>
        /// 内容の比較を行う
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        bool Equals(ILicenseStore store);
    }
}
