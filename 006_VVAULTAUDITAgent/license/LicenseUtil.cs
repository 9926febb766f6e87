/*
 * Static helpers for license handling: they build a certificate from the embedded root CA
 * resource, turn the embedded default license into an in-memory store, and encrypt a string to
 * hex.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Common.license;
using System.IO;
using Common;
using AgentService.Properties;

namespace AgentService.license
{
    public class LicenseUtil
    {
        public static X509Certificate2 getRootCertObject()
        {
            byte[] cert = Resources.RootCA;
            // A new certificate object is built on each call.
            X509Certificate2 certObj = new X509Certificate2(cert);
            return certObj;
        }
        /** デフォルトのライセンスファイルを取得する */
        public static ILicenseStore getDefaultLicenseStoreObejct()
        {
            byte[] defaultData = Resources.DefaultLicense;
            MemoryStream ms = new MemoryStream(defaultData);
            StreamReader sr = new StreamReader(ms);
            // The embedded bytes are read as text and decoded by Utils.decodeData before going
            // into the store.
            byte[] licenseData = Common.license.Utils.decodeData(sr);
            OnMemoryLicenseStore store = new OnMemoryLicenseStore();
            store.setData(licenseData);
            return store;
        }
        /** 暗号化 */
        public static String encrypt(String key, String value)
        {
            byte[] encbytes = CryptUtil.encrypt(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(key));
            StringBuilder sb = new StringBuilder();
            // Each byte becomes two lowercase hex digits, so bytes 0x0A and 0xFF give "0aff" and
            // the output is twice as long as the byte count.
            for (int i = 0; i < encbytes.Length; i++)
            {
                sb.AppendFormat("{0:x2}", encbytes[i]);
            }
            return sb.ToString();
        }
    }
}
