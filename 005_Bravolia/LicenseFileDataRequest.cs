/*
 * WCF request message that names a server and a license code, both sent as headers.
 */
using System;
using System.ServiceModel;

namespace Bravolia.Audit
{
    [MessageContract]
    public class LicenseFileDataRequest
    {
        [MessageHeader]
        public String MAServerId;
        [MessageHeader]
        public string LicenseCord;
    }
}
