/*
 * Generates a new RSA key pair with Bouncy Castle on construction. Each instance gets fresh keys
 * from its own SecureRandom, and keySize is the modulus length in bits.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;

namespace Common.crypto
{
    /// <summary>
    /// RSAの鍵ペア
    /// </summary>
    public class RsaKeyPair
    {
        public AsymmetricKeyParameter PrivateKey { get; private set; }
        public AsymmetricKeyParameter PublicKey { get; private set; }

        /// <summary>
        /// 指定した鍵長で新しい鍵ペアを生成する
        /// </summary>
        public RsaKeyPair(int keySize)
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), keySize));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            // The two halves come from the same generated pair, so they always belong together.
            PrivateKey = pair.Private;
            PublicKey = pair.Public;
        }
    }
}
