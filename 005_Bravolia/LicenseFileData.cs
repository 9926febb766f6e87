/*
 * WCF message that carries license file content as a stream, with the server id in a header.
 */
using System;
using System.IO;
using System.ServiceModel;

namespace Bravolia.Audit
{
    [MessageContract]
    public class LicenseFileData : IDisposable
    {
        [MessageHeader]
        public String MAServerId;
        [MessageBodyMember]
        public Stream Data { get; set; }
        /// <summary>
        /// Disposing closes the body stream.
        /// </summary>
        public void Dispose()
        {
            Data.Close();
        }
    }
}
