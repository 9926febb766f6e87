/*
 * Helpers shared with the other tests and two checks of their own. EventXml builds events in the
 * wevtutil XML form and ShareData holds a sample share-access payload, both reused through
 * DataRegister rows and BravoliaTests. One test writes two events to a folder named in
 * VVAULT_EVENTLOG_DIR and converts what EventLogReader returns. The other builds a licence signed
 * by an untrusted certificate and checks that LData loads it but marks it invalid.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Common;
using Bravolia.Audit;
using Common.crypto;
using Common.eventlog;
using Common.license;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Xunit;

namespace Security.Tests
{
    [Collection("EventClassConverter")]
    public class CommonAuditTests
    {
        // wevtutil qe Security /f:xml の形
        public static string EventXml(long recordId, int eventId, string provider, string time, string keywords, params string[] data)
        {
            var sb = new StringBuilder();
            sb.Append("<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System>");
            sb.AppendFormat("<Provider Name='{0}'/><EventID>{1}</EventID><Version>0</Version><Level>0</Level><Task>12808</Task><Opcode>0</Opcode>", provider, eventId);
            sb.AppendFormat("<Keywords>{0}</Keywords><TimeCreated SystemTime='{1}'/><EventRecordID>{2}</EventRecordID>", keywords, time, recordId);
            sb.Append("<Channel>Security</Channel><Computer>fs01.example.local</Computer><Security/></System>");
            // The Eventlog provider gets an AutoBackup block made of the channel and path in
            // data[0] and data[1]. Every other provider gets its values as Data elements named d0,
            // d1 and so on by position.
            if (provider == "Microsoft-Windows-Eventlog")
                sb.AppendFormat("<UserData><AutoBackup><Channel>{0}</Channel><BackupPath>{1}</BackupPath></AutoBackup></UserData>", data[0], data[1]);
            else
                sb.Append("<EventData>" + string.Concat(data.Select((d, i) => "<Data Name='d" + i + "'>" + d + "</Data>")) + "</EventData>");
            // Each event ends with CRLF so several can be joined into one file.
            return sb.Append("</Event>\r\n").ToString();
        }

        // 共有アクセス（5145）のデータ：Subject 4項目, ObjectType, IpAddress, IpPort, ShareName, ShareLocalPath, RelativeTargetName, AccessMask, AccessList, AccessReason
        public static readonly string[] ShareData = { "S-1-5-21-1-2-3-1001", "taro", "EXAMPLE", "0x3e7", "File", "192.168.10.5", "50123",
            @"\\*\経理", @"C:\share\経理", @"2026\予算 ""案"".xlsx", "0x120089", "%%4416\r\n\t\t\t\t%%4423\r\n\t\t\t\t", "%%4416:\t%%1801\r\n" };

        [Fact]
        public void EventXmlBecomesEventObjectWithFieldsInOrder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "va-ev-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The share values are escaped with SecurityElement.Escape, so the quotes survive
            // inside the XML.
            File.WriteAllText(Path.Combine(dir, "Security.xml"),
                EventXml(501, 5145, "Microsoft-Windows-Security-Auditing", "2026-12-07T01:02:03.000000000Z", "0x8020000000000000",
                    ShareData.Select(System.Security.SecurityElement.Escape).ToArray())
                + EventXml(502, 1105, "Microsoft-Windows-Eventlog", "2026-12-07T01:02:04.000000000Z", "0x80000000000000",
                    "Security", @"C:\Windows\System32\Winevt\Logs\Archive-Security-2026-12-07.evtx"));
            // The variable is set only around the reader and cleared in finally, so other tests
            // are not affected.
            Environment.SetEnvironmentVariable("VVAULT_EVENTLOG_DIR", dir);
            try
            {
                EventClassConverter.reloadCache(typeof(ShareContentAccess).Assembly);
                using (var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName), null))
                {
                    var ev = Assert.IsType<ShareContentAccess>(EventClassConverter.convert(reader.ReadEvent()));
                    Assert.Equal(501, ev.event_record_id);
                    // The event time is given in UTC and is expected as local time.
                    Assert.Equal(new DateTime(2026, 12, 7, 1, 2, 3, DateTimeKind.Utc).ToLocalTime(), ev.time_created);
                    // Only the AuditSuccess bit is checked, so other keyword bits do not matter.
                    Assert.Equal((long)StandardEventKeywords.AuditSuccess, ev.keywords & (long)StandardEventKeywords.AuditSuccess);
                    Assert.Equal(new[] { "S-1-5-21-1-2-3-1001", "taro", "EXAMPLE", "999", "192.168.10.5", @"2026\予算 ""案"".xlsx" },
                        new[] { ev.subject_user_sid, ev.subject_user_name, ev.subject_domain_name, ev.subject_logon_id, ev.ip_address, ev.relative_target_name });
                    Assert.Equal(0x120089, ev.access_mask);
                    Assert.Equal(ShareData[11], ev.access_list);

                    // The second event is an automatic backup notice, which convert reports by
                    // throwing with the channel and the backup file path.
                    var backup = Assert.Throws<AutomaticBackupException>(() => EventClassConverter.convert(reader.ReadEvent()));
                    Assert.Equal("Security", backup.Channel);
                    Assert.EndsWith("Archive-Security-2026-12-07.evtx", backup.LogFilePath);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("VVAULT_EVENTLOG_DIR", null);
                Directory.Delete(dir, true);
            }
        }

        // ルートとつながらない自己署名の証明書で署名したライセンス（PKCS#7 の DER、中身は rootCA で暗号化した空のライセンス）
        internal static byte[] UntrustedLicence(byte[] rootCA)
        {
            // A fresh 2048-bit key and a self-signed certificate valid from yesterday to tomorrow,
            // so validity dates are not why it fails.
            var key = new RsaKeyPair(2048);
            var cert = X509Cert.GenerateEndEntityCert(X509Cert.Algorithm_SHA256, key, 1, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1),
                new X509Parametor(new X509Name("CN=untrusted licence signer")));
            var bcCert = new X509CertificateParser().ReadCertificate(cert.convert().RawData);
            var gen = new CmsSignedDataGenerator();
            gen.AddSigner(key.PrivateKey, bcCert, CmsSignedGenerator.DigestSha256);
            // The signer certificate is put in the CMS structure, so the reader can find it
            // without reaching a root.
            gen.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { bcCert })));
            byte[] content = CryptUtil.encrypt(Encoding.UTF8.GetBytes("<license xmlns='urn:test'><properties/></license>"), rootCA);
            // Passing true encapsulates the encrypted content in the signed data, yielding a
            // single DER blob.
            return gen.Generate(new CmsProcessableByteArray(content), true).GetEncoded();
        }

        [Fact]
        public void LicenseReaderRefusesFileNoTrustedRootSigned()
        {
            // 信頼するルート：このマシンの公開CA証明書の一つ（ライセンスには署名していない）
            string pem = Directory.GetFiles("/etc/ssl/certs", "*.pem").OrderBy(f => f).First();
            byte[] rootCA = Utils.decodeData(new StreamReader(pem));

            var store = new OnMemoryLicenseStore();
            store.setData(UntrustedLicence(rootCA));

            var lData = new LData { licenseStore = store };
            Utils.loadData(rootCA, lData);
            Assert.True(lData.isLoad);
            // The file is read, which sets isLoad, but the signature does not chain to the given
            // root, so isValid stays false.
            Assert.False(lData.isValid);
        }
    }
}
