/*
 * Provides a LicenseManager whose license data comes only from a given stream or byte array. The
 * byte-array constructor wraps its argument in a MemoryStream and hands it to the stream
 * constructor. Each file load, save and delete override throws InvalidProgramException. Any caller
 * path that reaches those file operations therefore fails at once.
 */
using Common.license;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AgentService.license
{
    /**
     * 読み取り専用のLicenseManager。
     * ファイルの読み書きは行わない。
     */
    public class ReadOnlyLicenseManager : LicenseManager {
        /** コンストラクタ */
        public ReadOnlyLicenseManager(Stream licenseData)
        {
            // initialize() runs before the stream is handed to setLicenseStore.
            initialize();
            setLicenseStore(licenseData);
        }
        /** コンストラクタ */
        public ReadOnlyLicenseManager(byte[] licenseData)
            : this(new MemoryStream(licenseData))
        {
        }


        /** 状態ファイルを削除する */
        public override void deleteStatusFile()
        {
            // The message states that the class is read-only; each override below throws the same
            // exception.
            throw new InvalidProgramException("このクラスは読み取り専用です");
        }
        /** ライセンスファイルをロードする */
        public override void loadLicenseFile()
        {
            throw new InvalidProgramException("このクラスは読み取り専用です");
        }
        /** 状態ファイルをロードする */
        public override void loadStatusFile()
        {
            throw new InvalidProgramException("このクラスは読み取り専用です");
        }
        /** ライセンスファイルをセーブする */
        public override void saveLicenseFile(byte[] storeData)
        {
            throw new InvalidProgramException("このクラスは読み取り専用です");
        }
        /** 状態ファイルをセーブする */
        public override void saveStatusFile(byte[] storeData)
        {
            throw new InvalidProgramException("このクラスは読み取り専用です");
        }
    }
}
