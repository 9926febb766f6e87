namespace Common
{
    /// <summary>
    /// Summary description for CertificateSetting.
    /// </summary>
    public class CertificateSetting
    {
        /// <summary>
        /// サーバ証明書
        /// </summary>
        public static readonly string CertFileName = "VVAULTAUDITServerCert.p12";
        /// <summary>
        /// ローカル絶対パス
        /// </summary>
        public static  volatile string CertFilePath = null;
        /// <summary>
        /// パスワード
        /// </summary>
        public static readonly string CertPassWD = "<CERT_PASSWORD>";
        /// <summary>
        /// 拇印
        /// </summary>
        public static readonly string CAThumbprint = "ed13a65897458971c4a7fde02539185bb5391db9";

        /// <summary>
        /// All members are static, so an instance carries no state.
        /// </summary>
        public CertificateSetting()
        {
        }
    }
}
