using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Common
{
    /// <summary>
    /// プロセス間通信（.NET Remoting の IPC チャネル）。
    /// サーバ側は setObject で公開したオブジェクトの Uri を子プロセスへ渡し、子プロセスは getObject でその Uri のプロキシを得る
    /// </summary>
    public class IPCObjectManager : IDisposable
    {
        private static readonly object sync = new object();
        private static IPCObjectManager server = null;
        private static IPCObjectManager client = null;

        private readonly IChannel channel;
        private readonly string portName;

        private IPCObjectManager(IChannel channel, string portName)
        {
            this.channel = channel;
            this.portName = portName;
            // Registering here means each instance owns exactly one registered channel, which
            // Dispose removes.
            ChannelServices.RegisterChannel(channel, false);
        }

        public static IPCObjectManager getServerInstance()
        {
            lock (sync)
            {
                if (server == null)
                {
                    // Uriのホスト名は小文字になるので、ポート名も小文字だけにする
                    string portName = "vvaultaudit-" + Guid.NewGuid().ToString("N");
                    // The GUID makes the port name unique per server instance, so a Uri handed out
                    // by a disposed server does not reach a new one.
                    server = new IPCObjectManager(new IpcServerChannel(portName), portName);
                }
                return server;
            }
        }

        public static IPCObjectManager getClientInstance()
        {
            lock (sync)
            {
                if (client == null) client = new IPCObjectManager(new IpcClientChannel(), null);
                return client;
            }
        }

        /// <summary>オブジェクトを公開し、そのUriを返す</summary>
        public Uri setObject(MarshalByRefObject obj)
        {
            string objectUri = Guid.NewGuid().ToString("N") + ".rem";
            RemotingServices.Marshal(obj, objectUri);
            return new Uri("ipc://" + portName + "/" + objectUri);
        }

        /// <summary>Uriで公開されているオブジェクトのプロキシを返す</summary>
        public T getObject<T>(Uri uri)
        {
            // Activator.GetObject only builds a proxy. The server is first contacted on a call
            // through it, so an unreachable Uri fails at that point.
            return (T)Activator.GetObject(typeof(T), uri.AbsoluteUri);
        }

        public void Dispose()
        {
            lock (sync)
            {
                ChannelServices.UnregisterChannel(channel);
                if (server == this) server = null;
                if (client == this) client = null;
            }
        }
    }
}
