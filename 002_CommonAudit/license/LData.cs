/*
 * Holds the state of one license load: the store to read from, plus what Utils.loadData fills in,
 * namely the decoded signed message, the decrypted license XML, and the loaded and signer-valid
 * flags.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Common.license
{
    /** ライセンスローダに渡すデータクラス */
    public class LData
    {
        /** read フラグ */
        public bool isLoad = false;

        /** 妥当性フラグ */
        public bool isValid = false;

        /** 署名データ */
        public SignedCms signedData = null;

        /** ライセンスデータ */
        public XmlDocument licenseXmlDocument = null;

        /// <summary>
        /// Source of the signed license bytes; while it is null, including after clear, loadData
        /// returns without changing anything.
        /// </summary>
        public ILicenseStore licenseStore = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public LData()
        {
            this.clear();
        }

        /// <summary>
        /// 各フィールドをクリアする
        /// </summary>
        public void clear()
        {
            this.isLoad = false;
            this.isValid = false;
            this.signedData = null;
            this.licenseXmlDocument = null;
            this.licenseStore = null;
        }
    }
}
