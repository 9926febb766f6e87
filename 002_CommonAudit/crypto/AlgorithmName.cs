/*
 * Names the hash algorithms MD5 through SHA512 as a plain enumeration.
 */
namespace Common.crypto
{
    public enum AlgorithmName
    {
        MD5,
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }
}
