/*
 * Wraps a BouncyCastle certificate entry and builds, converts, saves and loads X.509 certificates.
 * Each creation method gets a generator from getCertGen with serial, names, validity, public key
 * and signature algorithm. It then adds key identifier, basic constraints and key usage extensions
 * and passes the generator with the signing key pair to the private constructor, which signs,
 * checks the dates and verifies the signature. The chain runs from the master (self-signed CA) to
 * the intermediate (issued under the master's subject) to the end entity (issued under the
 * intermediate's subject), so each step needs the certificate made by the step before. convert
 * turns the entry into an X509Certificate2, and both writeTo overloads export that.
 */
using System;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.X509;

using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto;
using System.IO;
using Org.BouncyCastle.Utilities.IO.Pem;
namespace Common.crypto
{
    //参考：http://stackoverflow.com/questions/13956082/bouncy-castle-pkcs10certificationrequest-as-part-of-pkcs10certificationrequestd
    //参考：http://msdn.microsoft.com/ja-jp/library
    //たぶん参考：http://stackoverflow.com/questions/2175702/how-to-parse-an-x509-certificate
    public class X509Cert
    {
        /// <summary>
        /// Signature algorithm names in the string form that BouncyCastle's certificate generator
        /// accepts.
        /// </summary>
        public const string Algorithm_SHA1 = "SHA1WithRSAEncryption";
        public const string Algorithm_SHA256 = "SHA256WithRSAEncryption";
        
        /// <summary>
        /// 発行元DN
        /// </summary>
        public X509Parametor IssuerDN
        {
            get
            {
                // A new X509Parametor is built from the stored certificate's issuer name on every
                // read.
                return new X509Parametor(entry.Certificate.IssuerDN);
            }
        }
        /// <summary>
        /// 主体DN
        /// </summary>
        public X509Parametor SubjectDN
        {
            get
            {
                // Same as IssuerDN but reads the subject name; for a self-signed certificate both
                // give the same name.
                return new X509Parametor(entry.Certificate.SubjectDN);
            }
        }

        /// <summary>
        /// 証明書エントリー
        /// </summary>
        internal X509CertificateEntry entry = null;

        /// <summary>
        /// エントリーを使用して証明書データを作成
        /// </summary>
        /// <param name="certEntry"></param>
        internal X509Cert(X509CertificateEntry certEntry)
        {
            // Rejects null so that every instance built here has an entry for convert and the DN
            // properties to read.
            if (certEntry == null) throw new System.ArgumentNullException("certEntry");

            this.entry = certEntry;
        }
        /// <summary>
        /// 暗号鍵と証明書ジェネレータを使用して証明書データを作成
        /// </summary>
        /// <param name="pair"></param>
        /// <param name="certGen"></param>
        private X509Cert(RsaKeyPair pair, X509V3CertificateGenerator certGen)
        {
            // Signs with the private key of pair, which is the issuer's key. That is the
            // certificate's own key for master and self-signed certificates, and the parent's key
            // for intermediate and end-entity ones.
            Org.BouncyCastle.X509.X509Certificate cert = certGen.Generate(pair.PrivateKey);
            // Throws if the current time is outside NotBefore..NotAfter, so a start later than now
            // makes creation fail. For example, start = tomorrow throws, and start = today at
            // midnight passes.
            cert.CheckValidity(DateTime.Now);
            // Checks the new signature against pair's public key and throws if they do not match.
            cert.Verify(pair.PublicKey);

            // Only the certificate goes into the entry; the private key is not kept.
            this.entry = new X509CertificateEntry(cert);
        }
        /// <summary>
        /// dotNet向けの証明書に変換を行う
        /// </summary>
        /// <returns></returns>
        public X509Certificate2 convert()
        {
            // entry is internal and can be set to null outside the constructors, and this guard
            // reports that case.
            if( entry == null) throw new System.InvalidOperationException("証明書データが存在しません");

            // DotNetUtilities converts the BouncyCastle certificate to the framework
            // X509Certificate, which is then wrapped as X509Certificate2 with no private key
            // attached.
            return new X509Certificate2(Org.BouncyCastle.Security.DotNetUtilities.ToX509Certificate(entry.Certificate));
        }

        public void writeTo(Stream data, X509ContentType type)
        {
            X509Certificate2 cert = this.convert();
            // Export encodes the certificate in the requested type; for example, Cert gives DER
            // bytes.
            byte[] rawData = cert.Export(type);
            // Writes at the stream's current position and leaves the stream open, because the
            // caller owns it.
            data.Write(rawData, 0, rawData.Length);
        }

        public void writeTo(string filePath, X509ContentType type)
        {
            // FileMode.Create replaces an existing file, and the using block closes it once the
            // bytes are written.
            using (System.IO.FileStream outFS = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                writeTo(outFS, type);
            }
        }

        /// <summary>
        /// X509証明書を展開する
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static X509Cert readFrom(string filePath )
        {
            X509Cert retVal = null;
            using (System.IO.FileStream inFS = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {

                // ReadCertificate accepts DER or PEM input and reads only the first certificate;
                // it yields null when the stream holds none.
                Org.BouncyCastle.X509.X509Certificate cert = new X509CertificateParser().ReadCertificate(inFS);

                if (cert == null) throw new System.InvalidOperationException("このファイルは読み込み可能な証明書では有りません　" + filePath);

                retVal = new X509Cert(new X509CertificateEntry(cert));
            }

            return retVal;
        }

#region 証明書生成メソッド群

        // 期限無しマスターCA証明書
        // 中間CA証明書
        // SSLサーバー証明書

        /// <summary>
        /// 証明書の規定プロパティを設定したジェネレータを作成するメソッド
        /// </summary>
        /// <param name="Algorithm"></param>
        /// <param name="pair"></param>
        /// <param name="serial"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="IssuerDN"></param>
        /// <param name="SubjectDN"></param>
        /// <returns></returns>
        private static X509V3CertificateGenerator getCertGen(string Algorithm, RsaKeyPair pair, long serial, DateTime start, DateTime end, X509Name IssuerDN, X509Name SubjectDN)
        {
            // Sets only the fields shared by every certificate here, and callers add extensions
            // afterwards. The long serial is used unchanged, so 1001 gives serial 1001, and start
            // and end become NotBefore and NotAfter.
            X509V3CertificateGenerator retVal = new X509V3CertificateGenerator();
            retVal.SetSerialNumber(BigInteger.ValueOf(serial));
            retVal.SetIssuerDN(IssuerDN);
            retVal.SetNotBefore(start);
            retVal.SetNotAfter(end);
            retVal.SetSubjectDN(SubjectDN);
            retVal.SetPublicKey(pair.PublicKey);
            retVal.SetSignatureAlgorithm(Algorithm_SHA256);
            return retVal;
        }

        /// <summary>
        /// マスター証明書作成メソッド
        /// </summary>
        /// <param name="Algorithm"></param>
        /// <param name="caKey"></param>
        /// <param name="serial"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="IssuerDN"></param>
        /// <returns></returns>
        public static X509Cert CreateMasterCert(
            string Algorithm, RsaKeyPair caKey, long serial, DateTime start, DateTime end, X509Parametor IssuerDN)
        {
            // Self-signed CA: issuer and subject are both IssuerDN, and caKey supplies both the
            // certified public key and the signing key.
            X509V3CertificateGenerator certGen = getCertGen(Algorithm, caKey, serial, start, end, IssuerDN.convert(), IssuerDN.convert());

            // With no parent, the authority and subject key identifiers both come from caKey's
            // public key, so they match.
            certGen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(caKey.PublicKey));
            certGen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(caKey.PublicKey));
            //CA証明書を示す拡張領域
            certGen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            //CA署名、CRL署名を示す拡張領域
            certGen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            
            // The extensions mark it, as critical, as a CA with certificate-signing and
            // CRL-signing usage, and caKey signs it.
            return new X509Cert(caKey, certGen);
        }
        
        
        /// <summary>
        /// 中間証明書の作成
        /// </summary>
        /// <param name="Algorithm"></param>
        /// <param name="imKey"></param>
        /// <param name="caKey"></param>
        /// <param name="serial"></param>
        /// <param name="SubjectDN"></param>
        /// <param name="caCert"></param>
        /// <returns></returns>
        public static X509Cert CreateIntermediateCert(
            string Algorithm, RsaKeyPair imKey, RsaKeyPair caKey, long serial, X509Parametor SubjectDN, X509Cert caCert)
        {
            // NotBefore is today's midnight (DateTime.Now.Date) and NotAfter copies the CA
            // certificate's NotAfter, so the intermediate cannot outlive its CA; the issuer is the
            // CA certificate's subject name. Called at 15:30, NotBefore is 00:00 the same day,
            // which passes the constructor's validity check.
            X509V3CertificateGenerator certGen = getCertGen(Algorithm, imKey, serial, DateTime.Now.Date, caCert.entry.Certificate.NotAfter, PrincipalUtilities.GetSubjectX509Principal(caCert.entry.Certificate), SubjectDN.convert());

            // The authority identifier comes from the public key in caCert while the signature
            // comes from caKey, so the two agree only when caKey is caCert's key pair.
            // BasicConstraints(0) marks a CA with path length zero, which may issue end-entity
            // certificates but no further CAs.
            certGen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(caCert.entry.Certificate.GetPublicKey()));
            certGen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(imKey.PublicKey));
            //CA証明書を示す拡張領域
            certGen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(0));
            //CA署名、CRL署名を示す拡張領域
            certGen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));

            return new X509Cert(caKey, certGen);
        }

        /// <summary>
        /// サーバー証明書の作成
        /// </summary>
        /// <param name="Algorithm"></param>
        /// <param name="endKey"></param>
        /// <param name="imKey"></param>
        /// <param name="serial"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="SubjectDN"></param>
        /// <param name="imCert"></param>
        /// <returns></returns>
        public static X509Cert GenerateEndEntityCert(
            string Algorithm, RsaKeyPair endKey, RsaKeyPair imKey, long serial, 
            DateTime start, DateTime end, X509Parametor SubjectDN, X509Cert imCert)
        {

            // The issuer is the intermediate's subject name; start and end come from the caller
            // and are not limited to imCert's validity period.
            X509V3CertificateGenerator certGen = getCertGen(Algorithm, endKey, serial, start, end, PrincipalUtilities.GetSubjectX509Principal(imCert.entry.Certificate), SubjectDN.convert());
            
            // The authority identifier comes from imCert's public key while imKey signs, so the
            // chain links only when imKey is imCert's key pair.
            certGen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(imCert.entry.Certificate.GetPublicKey()));
            certGen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(endKey.PublicKey));

            // サーバー証明書のため、CA証明書としては使用不可
            certGen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            //デジタル署名、否認防止、鍵暗号化
            certGen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyEncipherment));
            //サーバー認証
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage, false, new DerSequence(KeyPurposeID.IdKPServerAuth));
            
            // Signed by imKey. The extensions mark a non-CA certificate for digital signature,
            // non-repudiation and key encipherment, with server authentication as its extended
            // usage.
            return new X509Cert(imKey, certGen);
        }

        /// <summary>
        /// 正式ドキュメント準拠の単体(自己署名)電子証明書を作成し、返却する。
        /// </summary>
        /// <param name="Algorithm"></param>
        /// <param name="endKey"></param>
        /// <param name="serial"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="SubjectDN"></param>
        /// <returns></returns>
        public static X509Cert GenerateEndEntityCert(
            string Algorithm, RsaKeyPair endKey, long serial, DateTime start, DateTime end,
            X509Parametor SubjectDN)
        {
            // Issuer and subject are both SubjectDN, which makes the certificate self-signed.
            X509V3CertificateGenerator certGen = getCertGen(Algorithm, endKey, serial, start, end, SubjectDN.convert(), SubjectDN.convert());

            // Both key identifiers come from endKey's public key, as in the master certificate.
            certGen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(endKey.PublicKey));
            certGen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(endKey.PublicKey));

            // サーバー証明書のため、CA証明書としては使用不可
            certGen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            //デジタル署名、否認防止、鍵暗号化
            certGen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyEncipherment));
            //サーバー認証
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage, false, new DerSequence(KeyPurposeID.IdKPServerAuth));

            // Unlike the master, it carries BasicConstraints(false), so it cannot act as a CA even
            // though it is self-signed; endKey signs it.
            return new X509Cert(endKey, certGen);
        }
#endregion 

    }

}
