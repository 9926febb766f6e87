// Stand-in for the vendor's licence web site, the AgentSetting.WebSiteUrl that the viewer's licence operations
// (WCFServiceLocal LS03/LS04/LS06/LS07/LS11) and the agent's LicenseChecker call. It issues no licence, key or status:
//   POST web/infi/checkLogin, web/infi/getListAudit, web/infi/getLicenseMode, web/infi/getLicenseData, web/infist
//        -> 200, <response><ErrorInfo><Message>..</Message><Code>..</Code></ErrorInfo></response>, the refusal that
//           Common.license.Utils.getErrorMsg reads from the root's children (JavaXML)
//   GET  the site itself (the connection test LS11)  -> 200, a short page
//   anything else                                    -> 404
// Usage: mono LicenseSite.exe [http://127.0.0.1:20090/]   (the URL is the WebSiteUrl, ending in /). It prints
// "Listening <url>", then one line per request (method, path and the form's field names), and stops on Enter or at
// the end of its standard input.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace LicenseSite
{
    public static class Program
    {
        private static readonly string[] Refused = { "web/infi/checkLogin", "web/infi/getListAudit", "web/infi/getLicenseMode", "web/infi/getLicenseData", "web/infist" };

        public static int Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:20090/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Console.WriteLine("Listening " + url);
            new Thread(() => Serve(listener, new Uri(url).AbsolutePath)) { IsBackground = true }.Start();
            Console.ReadLine();
            listener.Close();
            return 0;
        }

        private static void Serve(HttpListener listener, string root)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context, root);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error " + e.Message);
                }
            }
        }

        private static void Answer(HttpListenerContext context, string root)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.StartsWith(root) ? request.Url.AbsolutePath.Substring(root.Length) : null;
            string form = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string fields = string.Join(",", form.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(f => Uri.UnescapeDataString(f.Split('=')[0])));
            Console.WriteLine("{0} {1} {2}", request.HttpMethod, request.Url.AbsolutePath, fields);

            int status = 200;
            string type = "application/xml; charset=utf-8";
            string body;
            if (request.HttpMethod == "POST" && Refused.Contains(path))
            {
                body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><response><ErrorInfo><Message>"
                    + SecurityElement.Escape("ライセンスサーバの代役は要求を受け付けません（" + path + "）")
                    + "</Message><Code>STANDIN</Code></ErrorInfo></response>";
            }
            else if (request.HttpMethod == "GET" && path == "")
            {
                type = "text/html; charset=utf-8";
                body = "<html><body>licence site stand-in: every licence request is refused</body></html>";
            }
            else
            {
                status = 404;
                type = "text/plain; charset=utf-8";
                body = "not found: " + request.Url.AbsolutePath;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
