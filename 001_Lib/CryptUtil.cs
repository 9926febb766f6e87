/*
 * Encrypts and decrypts byte arrays, strings and streams in one shared format: a fresh random IV
 * written ahead of the ciphertext, and an AES key taken from the SHA-256 hash of the given key
 * bytes. Every public entry point ends in the private stream factories. These write or read the IV
 * header and wrap the underlying stream in a CryptoStream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    /// <summary>
    /// 暗号化・復号化（AES-256-CBC。鍵は指定された鍵のSHA-256、IVは暗号文の先頭16バイト）
    /// </summary>
    public static class CryptUtil
    {
        public static byte[] encrypt(byte[] data, byte[] key)
        {
            MemoryStream ms = new MemoryStream();
            using (Stream strm = getEncryptStream(ms, key))
            {
                // Disposing the CryptoStream writes the final padded block into ms before ToArray
                // runs; MemoryStream.ToArray still works after the stream is closed.
                strm.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }

        public static byte[] decrypt(byte[] data, byte[] key)
        {
            MemoryStream ms = new MemoryStream();
            using (Stream strm = getDecryptStream(new MemoryStream(data), key))
            {
                strm.CopyTo(ms);
            }
            return ms.ToArray();
        }

        public static string encryptString(string plain, string key)
        {
            // The output is Base64 of the IV plus the ciphertext. Because the IV is random, the
            // same text and key give different output on each call.
            return Convert.ToBase64String(encrypt(Encoding.UTF8.GetBytes(plain), Encoding.UTF8.GetBytes(key)));
        }

        public static string decryptString(string cipher, string key)
        {
            return Encoding.UTF8.GetString(decrypt(Convert.FromBase64String(cipher), Encoding.UTF8.GetBytes(key)));
        }

        /// <summary>書き込んだ内容を暗号化してstrmへ書くストリーム（閉じるとstrmも閉じる）</summary>
        public static Stream getEncryptStream(Stream strm, string password)
        {
            return getEncryptStream(strm, Encoding.UTF8.GetBytes(password));
        }

        /// <summary>strmの暗号文を復号化して読むストリーム（閉じるとstrmも閉じる）</summary>
        public static Stream getDecryptStream(Stream strm, string password)
        {
            return getDecryptStream(strm, Encoding.UTF8.GetBytes(password));
        }

        private static Stream getEncryptStream(Stream strm, byte[] key)
        {
            using (Aes aes = createAes(key))
            {
                // Example: a 20-byte input gives 16 IV bytes plus 32 ciphertext bytes, because
                // PKCS7 pads 20 up to 32, for 48 bytes in all.
                aes.GenerateIV();
                strm.Write(aes.IV, 0, aes.IV.Length);
                return new CryptoStream(strm, aes.CreateEncryptor(), CryptoStreamMode.Write);
            }
        }

        private static Stream getDecryptStream(Stream strm, byte[] key)
        {
            using (Aes aes = createAes(key))
            {
                // BlockSize is in bits, so 128 / 8 = 16 IV bytes are read ahead of the ciphertext.
                byte[] iv = new byte[aes.BlockSize / 8];
                if (strm.Read(iv, 0, iv.Length) != iv.Length) throw new CryptographicException("暗号データが短すぎます");
                aes.IV = iv;
                return new CryptoStream(strm, aes.CreateDecryptor(), CryptoStreamMode.Read);
            }
        }

        private static Aes createAes(byte[] key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 always yields 32 bytes, so a key of any length selects a 256-bit AES
                // key.
                aes.Key = sha.ComputeHash(key);
            }
            return aes;
        }
    }
}
