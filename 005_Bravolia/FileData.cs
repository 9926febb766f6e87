using System;
using System.IO;
using System.ServiceModel;

namespace Bravolia.Audit
{
    /// <summary>
    /// ファイルデータとファイルサイズです
    /// </summary>
    [MessageContract]
    public class FileData
    {
        /// <summary>ファイルサイズです。</summary>
        [MessageHeader]
        public Int64 length;

        /// <summary>ファイルデータです。</summary>
        [MessageBodyMember]
        public Stream data;
    }
}
