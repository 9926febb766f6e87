/*
 * Wraps an X509Name so it can be passed around and handed back unchanged by convert.
 */
using Org.BouncyCastle.Asn1.X509;

namespace Common.crypto
{
    /// <summary>
    /// 証明書の発行元・主体の識別名（DN）
    /// </summary>
    public class X509Parametor
    {
        private readonly X509Name name;

        public X509Parametor(X509Name name)
        {
            this.name = name;
        }

        public X509Name convert()
        {
            return name;
        }
    }
}
