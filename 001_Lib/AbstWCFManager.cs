/*
 * Hosts a WCF service over BasicHttpBinding. A derived class fills in Name, Namespace,
 * serviceClass, endpoints and extra behaviors inside init(), which the base constructor calls.
 * Open() then turns that description into a running ServiceHost: it derives HTTP or HTTPS from the
 * URI scheme and builds one binding per endpoint through createBinding. It applies user-name or
 * client-certificate credentials when the matching flags are set, then adds metadata, throttling
 * and debug settings before opening. Close() and the ServiceState property share the single
 * selfHost field, which is null whenever no host is open.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Common
{
    public abstract class AbstWCFManager
    {
        /// <summary>
        /// 派生クラスにて使用するサービス情報を初期化する必要が有ります
        /// </summary>
        protected abstract void init();

        /// <summary>
        /// サービス名
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        /// サービスの名前空間
        /// </summary>
        public string Namespace { get; protected set; }

        /// <summary>
        /// サービスで使用するクラスのType
        /// </summary>
        public Type serviceClass { get; protected set; }

        /// <summary>
        /// サービスの状態
        /// </summary>
        public CommunicationState ServiceState
        {
            get
            {
                // With no host created yet, or after Close() has cleared it, the state reads
                // Closed.
                if (selfHost == null)
                    return CommunicationState.Closed;
                return selfHost.State;
            }
        }

        /// <summary>
        /// Both flags are read by createBinding and Open, so they must be set before Open() is
        /// called, for example inside init().
        /// </summary>
        public bool isValidUserPass = false;
        public bool isValidClientCert = false;

        #region Binding関係

        /// <summary>
        /// Created by Open() and set back to null by Close(); ServiceState reports Closed while it
        /// is null.
        /// </summary>
        private ServiceHost selfHost = null;
        /// <summary>
        /// Maps each contract type to an address relative to the host URI; being keyed by type,
        /// each contract can be registered only once.
        /// </summary>
        private Dictionary<Type, string> serviceEndpoints = new Dictionary<Type, string>();
        /// <summary>
        /// Extra behaviors a derived class may add in init(); Open() adds each one to the host
        /// description. The description's behavior collection is keyed by type, so adding one whose
        /// type is already present, such as ServiceMetadataBehavior or ServiceThrottlingBehavior,
        /// throws on Add.
        /// </summary>
        protected List<IServiceBehavior> behaviors = new List<IServiceBehavior>();

        #endregion

        /// <summary>
        /// behaviorを含めた初期化はinit()で行われます
        /// </summary>
        public AbstWCFManager()
        {
            // Assigned before init() so that endpoints registered by the derived init() land in
            // this dictionary. Base and derived field initializers have already run at this point,
            // but a derived constructor body has not, so init() cannot rely on anything that body
            // sets.
            serviceEndpoints = new Dictionary<Type, string>();

            init();
        }

        /// <summary>
        /// Bindingを作成する際に起動
        /// </summary>
        /// <param name="isSecure"></param>
        /// <returns></returns>
        public virtual System.ServiceModel.Channels.Binding createBinding(bool isSecure)
        {
            // Each call returns a new binding, and Open() calls this once per endpoint. Received
            // messages and the buffer are capped at 102400 bytes, and the buffer pool at 1 MiB.
            BasicHttpBinding http = new BasicHttpBinding();
            http.Name = this.Name;
            http.Namespace = this.Namespace;
            http.MaxBufferSize = 102400;
            http.MaxBufferPoolSize = 1024 * 1024L;
            http.MaxReceivedMessageSize = 102400;

            BasicHttpSecurity mode = http.Security;

            // The security mode is decided in steps, and later blocks overwrite earlier ones.
            // https alone gives Transport. User-name authentication gives
            // TransportWithMessageCredential over https or TransportCredentialOnly over http. A
            // client certificate sets Transport again and replaces the Basic client credential
            // type with Certificate.
            if (isSecure)
            {
                // パスワード認証をセキュア通信
                mode.Mode = BasicHttpSecurityMode.Transport;
            }

            if (isValidUserPass)
            {
                // パスワード認証
                mode.Mode = isSecure ? BasicHttpSecurityMode.TransportWithMessageCredential : BasicHttpSecurityMode.TransportCredentialOnly;
                mode.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                mode.Transport.Realm = "UserPass";
                mode.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;
            }

            if (isValidClientCert)
            {
                // Certificate authentication needs transport security, so a plain http host fails
                // here, inside Open(), before the host is opened.
                if (isSecure == false) throw new InvalidOperationException("証明書を使用する場合、URIはHTTPSを指定して下さい");

                // クライアント認証証明
                mode.Mode = BasicHttpSecurityMode.Transport;
                mode.Transport.ProxyCredentialType = HttpProxyCredentialType.None; // default
                mode.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
            }

            return http;
        }

        /// <summary>
        /// サービスエンドポイントを追加する。init()メソッドで使用する
        /// </summary>
        /// <param name="implementedContract"></param>
        /// <param name="address"></param>
        protected void AddServiceEndpoint(Type implementedContract, string address)
        {
            // Null arguments throw ArgumentNullException; registering the same contract type twice
            // makes Dictionary.Add throw ArgumentException.
            if (implementedContract == null || address == null)
                throw new ArgumentNullException();

            this.serviceEndpoints.Add(implementedContract, address);
        }

        /// <summary>
        /// リスン状態を開始
        /// </summary>
        public virtual void Open(string hostname)
        {
            Uri hostURI = new Uri(hostname);

            // No base addresses are given, so every endpoint and metadata address below is made
            // absolute by prefixing hostname.
            selfHost = new ServiceHost(serviceClass, new Uri[] { });

            // WSDL用カスタムバインディングをセット
            ServiceMetadataBehavior metadata = new ServiceMetadataBehavior();
            bool isSecure = hostURI.Scheme.Equals("https");
            if (isSecure)
            {
                metadata.HttpGetEnabled = false;
                metadata.HttpsGetEnabled = true;
                metadata.HttpsGetUrl = new Uri(hostname + "/" + Name);
            }
            else
            {
                metadata.HttpGetEnabled = true;
                metadata.HttpGetUrl = new Uri(hostname + "/" + Name);
            }

            // Endpointを乗せる
            foreach (KeyValuePair<Type, string> endpoint in serviceEndpoints)
            {
                // An endpoint registered with address "svc" is exposed at hostname + "/svc", and
                // each endpoint gets its own binding built with the same isSecure flag.
                selfHost.AddServiceEndpoint(endpoint.Key, createBinding(isSecure), hostname + "/" + endpoint.Value);
            }

            // 割り込み認証パスを記入
            if (isValidUserPass)
                setUserPass(selfHost.Credentials.UserNameAuthentication);

            // Both credential hooks configure selfHost.Credentials, which has to happen before
            // selfHost.Open() below.
            if (isValidClientCert)
                setClientCert(selfHost.Credentials.ClientCertificate.Authentication);

            // Mono の ServiceHost は Credentials をビヘイビアに入れないので入れる（入っていれば何もしない）
            if (selfHost.Description.Behaviors.Find<ServiceCredentials>() == null)
                selfHost.Description.Behaviors.Add(selfHost.Credentials);

            // 追加するビヘイビア
            selfHost.Description.Behaviors.Add(metadata);
            // Behaviors collected by init() are applied after the metadata behavior and before
            // throttling.
            foreach (IServiceBehavior behavior in behaviors)
            {
                selfHost.Description.Behaviors.Add(behavior);
            }

            //負荷調整用調整用ビヘイビア
            ServiceThrottlingBehavior throttle = new ServiceThrottlingBehavior();
            throttle.MaxConcurrentCalls = 32; // server default 16 * Environment.ProcessorCount  
            throttle.MaxConcurrentInstances = 52; // server default 26 * ProcessorCount
            throttle.MaxConcurrentSessions = 20; // server default 10 * ProcessorCount
            selfHost.Description.Behaviors.Add(throttle);

            // エラー情報出力用ビヘイビア（例外の詳細はクライアントに返さない）
            ServiceDebugBehavior debug = selfHost.Description.Behaviors.Find<ServiceDebugBehavior>();
            // The debug behavior is changed through Find rather than added anew, so this relies on
            // the host description already carrying a ServiceDebugBehavior.
            debug.IncludeExceptionDetailInFaults = false;

            // 接続閉鎖時に呼ぶメソッドを指定する
            selfHost.Closing += new EventHandler(CloseHost);

            // 開始
            selfHost.Open();
        }

        /// <summary>
        /// By default, user names and passwords are checked against Windows accounts; a derived
        /// class can override this to pick another validation mode.
        /// </summary>
        protected virtual void setUserPass(System.ServiceModel.Security.UserNamePasswordServiceCredential auth)
        {
            auth.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Windows;
        }

        protected virtual void setClientCert(System.ServiceModel.Security.X509ClientCertificateAuthentication auth)
        {
            // PeerOrChainTrust accepts a client certificate that is in the trusted people store or
            // chains to a trusted root; override to change the mode.
            auth.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.PeerOrChainTrust;
        }
        
        /// <summary>
        /// サービスを停止する
        /// </summary>
        public virtual void Close()
        {
            // Closing the host raises its Closing event, which calls CloseHost. The field is then
            // cleared, so ServiceState reports Closed and a later Open() starts with a new host.
            if (selfHost != null)
            {
                selfHost.Close();
                selfHost = null;
            }
        }

        /// <summary>
        /// ServiceHostの閉鎖時に起動
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void CloseHost(object sender, EventArgs e)
        {

        }
    }
}
