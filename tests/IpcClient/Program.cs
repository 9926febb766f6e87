/*
 * Child process for the IPC test. Main connects as a client to the Greeter published at the Uri in
 * its first argument, calls hello and prints the reply as a single line. hello adds the id of the
 * process it runs in, so the test can tell where the call ran.
 */
using System;
using System.Diagnostics;
using Common;

namespace IpcClient
{
    /// <summary>テストが公開するオブジェクト：呼ばれたプロセスのIDを添えて返す</summary>
    public class Greeter : MarshalByRefObject
    {
        public string hello(string name)
        {
            return name + "@" + Process.GetCurrentProcess().Id;
        }
    }

    public static class Program
    {
        /// <summary>引数のUriのGreeterを呼んで結果を出力する</summary>
        public static void Main(string[] args)
        {
            using (IPCObjectManager ipc = IPCObjectManager.getClientInstance())
            {
                Console.WriteLine(ipc.getObject<Greeter>(new Uri(args[0])).hello("client"));
            }
        }
    }
}
