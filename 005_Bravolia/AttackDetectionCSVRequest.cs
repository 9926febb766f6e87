/*
 * WCF message whose body carries a server id and an integer code.
 */
using System.ServiceModel;

namespace Bravolia.Audit
{
    [MessageContract]
    public class AttackDetectionCSVRequest
    {
        [MessageBodyMember]
        public string MAServerId;
        [MessageBodyMember]
        public int code;
    }
}
