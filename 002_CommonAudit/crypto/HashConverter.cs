/*
 * Computes a file's hash as lowercase hex. The algorithm is created from the enum value's name,
 * and the file is opened read-only while others may still read it. Each byte gives two characters,
 * so 0x0A becomes "0a".
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Common.crypto
{
    /// <summary>
    /// ファイルのハッシュ値
    /// </summary>
    public static class HashConverter
    {
        /// <summary>ファイルのハッシュ値（16進小文字）</summary>
        public static string ComputeHashStr(AlgorithmName algorithm, string filePath)
        {
            using (HashAlgorithm hash = HashAlgorithm.Create(algorithm.ToString()))
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
