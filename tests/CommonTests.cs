/*
 * Checks Common helpers that reach outside the process: WCF faults tagged by the WCFMethod
 * attribute, ApplicationLauncher output and exit codes, local account login checks, and SMTP
 * sending. The account and mail tests set up real counterparts. WithUser creates a temporary
 * system account with useradd and chpasswd and removes it afterwards. receiveOneMail runs a
 * minimal SMTP server on a loopback listener and returns every line it was sent. WithUser, run and
 * receiveOneMail are internal, so other test classes can call them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using Common;
using Common.Mail;
using Common.wcf;
using Xunit;

namespace Security.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// The test expects createFault to tag the fault with the attribute code of the method it
        /// is called from, TS01 here and TS02 below.
        /// </summary>
        [WCFMethod("TS01")]
        private static void serviceMethod(Exception cause)
        {
            try
            {
                // Rethrowing inside the try hands the catch a live exception, as a service method
                // would have.
                throw cause;
            }
            catch (Exception e)
            {
                throw ErrorInfo.createFault("99", e);
            }
        }

        [WCFMethod("TS02")]
        private static void serviceMethodWithCode()
        {
            throw ErrorInfo.createFault("05", "件数が上限を超えています");
        }

        [Fact]
        public void FaultCarriesMethodCodeOfServiceMethod()
        {
            var fault = Assert.Throws<FaultException<ErrorInfo>>(() => serviceMethod(new IOException("読めません", new Exception("内側"))));
            Assert.Equal("TS01", fault.Detail.MethodCode);
            Assert.Equal("99", fault.Detail.Code);
            // The expected message joins the outer and inner exception messages with CRLF and an
            // arrow.
            Assert.Equal("読めません\r\n-->内側", fault.Detail.Message);

            fault = Assert.Throws<FaultException<ErrorInfo>>(() => serviceMethodWithCode());
            Assert.Equal("TS02", fault.Detail.MethodCode);
            Assert.Equal("05", fault.Detail.Code);
        }

        [Fact]
        public void LauncherHandsBackOutputLinesAndExitCode()
        {
            var lines = new List<string>();
            using (var launcher = new ApplicationLauncher(@"\bin\sh.exe"))
            {
                launcher.IsConsoleRead = true;
                // Lines are tagged by stream. Stdout and stderr are read separately, so their
                // interleaving is not fixed and the comparison sorts the lines first.
                launcher.ConsoleMessageReceived += (proc, message, isError) => { lock (lines) lines.Add((isError ? "E:" : "O:") + message); };
                launcher.start("-c \"echo one; echo two; echo bad >&2; exit 3\"");
                launcher.waitForExit();
                // The shell's exit 3 must come back unchanged from getExitCode.
                Assert.Equal(3, launcher.getExitCode());
            }
            Assert.Equal(new[] { "E:bad", "O:one", "O:two" }, lines.ToArray().OrderBy(l => l));

            // exec is the blocking form, and a non-zero exit is expected to throw a Win32Exception
            // whose NativeErrorCode is that exit code, 2 here.
            var failing = new ApplicationLauncher("sh", "-c \"exit 2\"");
            var e = Assert.Throws<Win32Exception>(() => failing.exec());
            Assert.Equal(2, e.NativeErrorCode);
        }

        [Fact]
        public void LoginCheckAcceptsRightPasswordOnly()
        {
            WithUser((user, password) =>
            {
                var ctrl = new WinAccountController();
                Assert.True(ctrl.loginCheck(user, password));
                // A local account must also be accepted when its name is prefixed with the machine
                // name and a backslash.
                Assert.True(ctrl.loginCheck(Environment.MachineName + "\\" + user, password));
                Assert.False(ctrl.loginCheck(user, "wrong"));
                Assert.False(ctrl.loginCheck("nosuchuser", password));
            });
        }

        // この機械のアカウントを作って body を実行し、消す
        internal static void WithUser(Action<string, string> body)
        {
            // Eight hex characters from a new GUID keep account names from colliding. -M creates
            // no home directory, so userdel alone removes everything.
            string user = "vatest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            run("useradd", "-M " + user);
            try
            {
                // The password goes through chpasswd in a shell pipe; the finally deletes the
                // account even when this step or body fails.
                run("sh", "-c \"echo '" + user + ":Pa55-word' | chpasswd\"");
                body(user, "Pa55-word");
            }
            finally
            {
                run("userdel", user);
            }
        }

        internal static void run(string exe, string args)
        {
            // exec waits for the command, and a non-zero exit throws, which stops the setup at the
            // failing step.
            new ApplicationLauncher(exe, args).exec();
        }

        [Fact]
        public async Task SendMailDeliversToSmtpServer()
        {
            // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint for the
            // setting; the accept task starts before send so the connection is taken.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<string> received = Task.Run(() => receiveOneMail(listener));
            // Two addresses in one semicolon-separated to field must each get their own RCPT TO
            // command.
            var setting = new MailSetting
            {
                server = "127.0.0.1",
                port = ((IPEndPoint)listener.LocalEndpoint).Port,
                from = "agent@example.com",
                to = "a@example.com; b@example.com",
            };
            SendMailUtil.send(setting, "監査ログ", "本文です");
            string data = await received;
            listener.Stop();
            Assert.Contains("RCPT TO:<a@example.com>", data);
            Assert.Contains("RCPT TO:<b@example.com>", data);
            // The Japanese subject and body are expected under the iso-2022-jp charset;
            // lowercasing makes the check ignore header case.
            Assert.Contains("iso-2022-jp", data.ToLowerInvariant());
        }

        // SMTPの受け手（1通だけ受け取って、やりとりをすべて返す）
        internal static string receiveOneMail(TcpListener listener)
        {
            // Greets with 220 and then answers 354 to DATA, 221 to QUIT, which ends the loop, and
            // 250 to anything else. Every received line is logged, including the message body.
            var log = new StringBuilder();
            using (TcpClient client = listener.AcceptTcpClient())
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                writer.WriteLine("220 test");
                bool inData = false;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    log.AppendLine(line);
                    if (inData)
                    {
                        // Inside DATA only a line holding a single dot ends the message; body
                        // lines are logged but get no reply.
                        if (line == ".") { inData = false; writer.WriteLine("250 OK"); }
                        continue;
                    }
                    // Commands are matched on their first four characters, ignoring case. For
                    // example, MAIL FROM:<...> becomes MAIL and gets the plain 250 reply, while
                    // lines shorter than four characters are compared whole.
                    string cmd = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
                    if (cmd == "DATA") { inData = true; writer.WriteLine("354 go"); }
                    else if (cmd == "QUIT") { writer.WriteLine("221 bye"); break; }
                    else writer.WriteLine("250 OK");
                }
            }
            return log.ToString();
        }
    }
}
