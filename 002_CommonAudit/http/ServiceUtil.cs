/*
 * Builds WCF client bindings from a timeout and two switches, transport security and Basic user
 * authentication, and can route an endpoint through a proxy. CreateBind starts from a
 * BasicHttpBinding and tunes its transfer mode, buffer sizes and security. It then wraps the
 * result in a CustomBinding and widens the allowed clock skew. setHTTPProxy afterwards points such
 * a custom binding's HTTP transport at the process-wide default proxy. Several steps change global
 * ServicePointManager or WebRequest state, which affects every connection in the process.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;

namespace Common.http
{
    public class ServiceUtil
    {

        /// <summary>
        /// Allowed clock difference of one hour; it is read each time CreateBind runs, so changing
        /// it affects only bindings created afterwards.
        /// </summary>
        public static TimeSpan SYSTEM_TIME_ERROR_TOLERANCE = new TimeSpan(1, 0, 0);

        static ServiceUtil() {
            // Process-wide limit of concurrent connections per host, applied the first time this
            // class is used.
            ServicePointManager.DefaultConnectionLimit = 24;
        }


        public static Binding CreateBind(string clientName, TimeSpan transferTimeout, bool isSecure, bool isUserAuth)
        {
            CustomBinding customBinding = null;
            var httpBinding = new BasicHttpBinding();
            // Kept off so that setHTTPProxy alone decides whether a proxy is used.
            httpBinding.UseDefaultWebProxy = false;
            httpBinding.Name = clientName;
            httpBinding.Namespace = "";
            httpBinding.ReceiveTimeout = transferTimeout;
            httpBinding.SendTimeout = transferTimeout;


            // secureのときはTransferModeをStreamedに設定できる。その時は 
            // ・タイムアウト時間の時間延長
            // ・BufferSizeの拡張
            // を行う
            if (isSecure)
            {
                httpBinding.TransferMode = TransferMode.Streamed;
                httpBinding.MaxBufferSize = 102400;
                httpBinding.MaxBufferPoolSize = 1024000;
                httpBinding.MaxReceivedMessageSize = Int64.MaxValue;
                BasicHttpSecurity basicHttpSecurity = (BasicHttpSecurity)httpBinding.Security;
                basicHttpSecurity.Mode = BasicHttpSecurityMode.Transport;
                basicHttpSecurity.Transport.ClientCredentialType = HttpClientCredentialType.None;
                // Assignment replaces, rather than adds to, the process-wide certificate callback,
                // dropping any callback registered earlier, such as the one in
                // HttpClientController's static constructor.
                ServicePointManager.ServerCertificateValidationCallback
                = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            }
            else
            {
                httpBinding.TransferMode = TransferMode.Buffered;
                httpBinding.MaxBufferSize = Int32.MaxValue;
                httpBinding.MaxBufferPoolSize = Int32.MaxValue;
                httpBinding.MaxReceivedMessageSize = Int32.MaxValue;
            }


            // Basic認証が必要な場合
            if (isUserAuth)
            {
                BasicHttpSecurity basicHttpSecurity = (BasicHttpSecurity)httpBinding.Security;
                // Overrides the mode set in the secure branch: with TLS the credentials travel in
                // the message over HTTPS, and without it Basic credentials are sent over plain
                // HTTP.
                basicHttpSecurity.Mode = (isSecure) ? BasicHttpSecurityMode.TransportWithMessageCredential : BasicHttpSecurityMode.TransportCredentialOnly;
                basicHttpSecurity.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                basicHttpSecurity.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;
            }


            customBinding = new CustomBinding(httpBinding);
            customBinding.Name = clientName;
            customBinding.Namespace = "";

            // ~1時間までのずれは許容するように設定する
            var transportSecurity = customBinding.Elements.Find<TransportSecurityBindingElement>();
            // Find returns null when the wrapped binding has no such element, and then the default
            // clock skew applies.
            if (transportSecurity != null)
            {
                transportSecurity.LocalClientSettings.MaxClockSkew = SYSTEM_TIME_ERROR_TOLERANCE;
                transportSecurity.LocalServiceSettings.MaxClockSkew = SYSTEM_TIME_ERROR_TOLERANCE;
            }


            return customBinding;
        }


        [Obsolete("このメソッドは使用できません")]
        public static Binding CreateBind(string clientName, TimeSpan transferTimeout, bool isSecure, bool isUserAuth , IProxySetting proxy)
        {
            // Always throws; use the four-argument overload followed by setHTTPProxy.
            throw new InvalidProgramException("このメソッドは廃止されました");
        }

        public static void setHTTPProxy(ServiceEndpoint se ,  ChannelFactory cfactory , IProxySetting proxy)
        {
            if (proxy != null)
            {
                // Does nothing unless a proxy is given and the binding is a CustomBinding with an
                // HTTP transport element, as CreateBind produces.
                if (se.Binding is CustomBinding)
                {
                    var httpBindingElement = ((CustomBinding)se.Binding).Elements.Find<HttpTransportBindingElement>();
                    if (httpBindingElement != null)
                    {
                        var webproxy = proxy.convert();
                        // Sets the default proxy for the whole process, so every user of
                        // WebRequest's default proxy is affected, not only this endpoint.
                        WebRequest.DefaultWebProxy = webproxy;
                        httpBindingElement.UseDefaultWebProxy = true;
                    }
                }
            }
        }



        /// <summary>
        /// サーバ証明書の検証を行う
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        public static bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // True only when the chain, name and availability checks all passed.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            else
            {

                return false;
            }
        }
    }
}
