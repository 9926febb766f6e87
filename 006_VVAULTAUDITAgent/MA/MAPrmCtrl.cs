/*
 * Runs calls to the login service of other managed agents over WCF, each on a thread-pool task,
 * and reports the outcome through a callback rather than through the returned Task. check, login
 * and logout each wrap one LoginCtrl operation in a lambda and hand it to call. call builds the
 * endpoint from the server's logged-out access point, waits on a shared semaphore, opens a fresh
 * channel, runs the lambda, and then frees both the channel and the slot. mergeTo copies the
 * status a managed agent returned into the local info object.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Bravolia.Audit;
using Common.http;

namespace AgentService.MA
{
    /// <summary>
    /// 管理対象サーバ（他のエージェント）のログインサービス（LoginCtrl）を呼び出す。
    /// 同時に呼び出すのはコンストラクタで指定した数まで
    /// </summary>
    public class MAPrmCtrl
    {
        /// <summary>ログインサービスのエンドポイント（WcfPermanentManager）</summary>
        private const string ENDPOINT = "Login";

        /// <summary>
        /// Shared by every call on this instance, so its count caps how many login-service calls
        /// run at once across check, login and logout together.
        /// </summary>
        private readonly SemaphoreSlim threads;

        public MAPrmCtrl(int threadNum)
        {
            // threadNum is the initial usable count. With 2, a third call waits until one of the
            // first two releases; with 0, every call waits until its token is cancelled; a
            // negative value throws.
            threads = new SemaphoreSlim(threadNum);
        }

        /// <summary>状態を取得する（認証に失敗すると結果は null）</summary>
        public Task check(ManagedAgentServer server, string license, Action<ManagedAgentServerInfo, Exception> callback, CancellationToken token)
        {
            // Credentials and session id are read here, when check is called, so the lambda that
            // runs later on the pool uses these values instead of re-reading server.
            string user = server.UserName, passwd = server.UserPassWord;
            int id = server.SessionID;
            return call(server, ctrl => ctrl.check(user, passwd, license, id), callback, token);
        }

        /// <summary>ログインする（認証に失敗すると結果は null）</summary>
        public Task login(ManagedAgentServer server, Action<AppSrvAccessInfo, Exception> callback, CancellationToken token)
        {
            string user = server.UserName, passwd = server.UserPassWord;
            return call(server, ctrl => ctrl.login2(user, passwd, Common.Utility.getCurrentVersion()), callback, token);
        }

        /// <summary>ログアウトする（callback は失敗したときだけ呼ぶ。null 可）</summary>
        public Task logout(ManagedAgentServer server, Action<Exception> callback, CancellationToken token)
        {
            AppSrvAccessInfo appInf = new AppSrvAccessInfo() { Id = server.SessionID, Onetime_Passwd = server.OneTimePassWd };
            // The wrapper drops the always-null result and forwards only an exception, so a
            // successful logout invokes nothing.
            return call<object>(server, ctrl => { ctrl.logout(appInf); return null; }, (o, e) => { if (e != null && callback != null) callback(e); }, token);
        }

        private Task call<T>(ManagedAgentServer server, Func<LoginCtrl, T> func, Action<T, Exception> callback, CancellationToken token)
        {
            // ログイン後の getSeverEndPointUri はセッション（AppServer）のアドレスになるので、ログアウト状態のアドレスを使う
            Uri uri = new ManagedAgentServer() { ServerAccessPoint = server.ServerAccessPoint }.getSeverEndPointUri(ENDPOINT);
            ProxySetting proxy = server.IsUseProxy ? server.Proxy : null;
            return Task.Run(async () =>
            {
                T result = default(T);
                Exception err = null;
                // If the token is cancelled while waiting, WaitAsync throws before the try. The
                // slot is then never taken, nothing is released, callback is not called, and the
                // returned Task ends cancelled.
                await threads.WaitAsync(token);
                ChannelFactory<LoginCtrl> factory = null;
                try
                {
                    // A new factory is built for each call, with a one-minute binding timeout and
                    // the target server's IsSecure passed into the binding.
                    factory = new ChannelFactory<LoginCtrl>(ServiceUtil.CreateBind(ENDPOINT, TimeSpan.FromMinutes(1), server.IsSecure, false), new EndpointAddress(uri));
                    ServiceUtil.setHTTPProxy(factory.Endpoint, factory, proxy);
                    result = func(factory.CreateChannel());
                }
                catch (Exception e)
                {
                    err = e;
                }
                finally
                {
                    // Abort runs whether the call succeeded or threw, so the factory and its
                    // channel are torn down at once and the slot is released right after.
                    if (factory != null) factory.Abort();
                    threads.Release();
                }
                // Runs after the semaphore is released, so a slow callback does not hold up other
                // calls. On failure, result is default(T) (null for the reference results used
                // here) and err holds the exception.
                callback(result, err);
            }, token);
        }
    }

    public partial class ManagedAgentServerInfo
    {
        /// <summary>
        /// 管理対象サーバが返した情報を反映する（ID・名前・アクセスポイント・状態・エラーメッセージは呼出し側のもの）
        /// </summary>
        public void mergeTo(Bravolia.Audit.ManagedAgentServerInfo info)
        {
            info.ServerVersion = ServerVersion;
            info.SearchableStartDate = SearchableStartDate;
            info.LatestEndDate = LatestEndDate;
            info.IsSearchableRangeMissing = IsSearchableRangeMissing;
            info.WarningNumber = WarningNumber;
            info.ErrorNumber = ErrorNumber;
            info.DetectionNumber = DetectionNumber;
            info.AttackNumber = AttackNumber;
            info.AttackLogNumber = AttackLogNumber;
            info.AttackBlockNumber = AttackBlockNumber;
            info.AttackBlockFailureNumber = AttackBlockFailureNumber;
            // The cast converts by underlying number, so both EventSurveillantMonitorStatus enums
            // must keep the same numeric value for each state.
            info.EventSurveillantMonitorStatus = (Bravolia.Audit.EventSurveillantMonitorStatus)EventSurveillantMonitorStatus;
            info.LicenseCode = LicenseCode;
            info.LicenseSystemName = LicenseSystemName;
            info.IsLicenseInExpirationDate = IsLicenseInExpirationDate;
            info.IsLicenseLapse = IsLicenseLapse;
            info.LicenseLapseResonMessage = LicenseLapseResonMessage;
        }
    }
}
