using System;

namespace Common.http
{
    /// <summary>
    /// UserName and UserPass apply only when Use_Account is true.
    /// </summary>
    public interface IProxySetting
    {
        /// <summary>
        /// 認証を使用する場合はTrue
        /// </summary>
        bool Use_Account { get; set; }
        /// <summary>
        /// 認証のアカウント
        /// </summary>
        string UserName { get; set; }
        /// <summary>
        /// 認証のパスワード
        /// </summary>
        string UserPass { get; set; }

        /// <summary>
        /// 目標設定に基づき、Webプロキシオブジェクトを返す
        /// </summary>
        /// <returns></returns>
        System.Net.WebProxy convert();

        /// <summary>
        /// ターゲットのURIを返す。
        /// </summary>
        /// <returns></returns>
        Uri getAddress();
    }
}
