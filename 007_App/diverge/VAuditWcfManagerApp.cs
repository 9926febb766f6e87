/*
 * Hosts the application server's WCF services: init registers eight service contracts as
 * endpoints, logins are checked against one configured user name and password, and idle time can
 * be tracked. One TimeOutInspector, attached through TimeOutBehavior to every endpoint dispatcher,
 * stamps each reply sent; isTimeOut compares that stamp with the configured minutes, and
 * updateLastAccess lets callers push it forward. Open initialises WCFServiceLocal before the base
 * host opens, and CloseHost aborts it before the base close.
 */
namespace AppServer.diverge {
	using System;
	using System.ServiceModel;
	using System.ServiceModel.Description;
	using System.ServiceModel.Dispatcher;
	using System.IdentityModel;
	using System.IdentityModel.Selectors;
	using System.ServiceModel.Security;
	
	using Common;
	using Bravolia.Audit.Wcf;
	using System.Threading;
	

	public class VAuditWcfManagerApp : VAuditWcfManager {
		private static readonly ILogger logger = LogManager.GetLogger();

		/// <summary>
		/// One instance is shared by all endpoints, so a call on any contract resets the idle
		/// clock.
		/// </summary>
		private class TimeOutInspector : IDispatchMessageInspector {
			private int _timeout;
			private CancellationTokenSource tokenSource;
			internal DateTime lastAccess = DateTime.Now;

			public TimeOutInspector(int minute, CancellationTokenSource tokenSource) {
				this._timeout = minute; this.tokenSource = tokenSource;
				lastAccess = DateTime.Now;
			}

			/// <summary>
			/// True only when strictly more than the configured minutes have passed: with 30, a
			/// last reply 31 minutes ago times out, exactly 30 does not.
			/// </summary>
			public bool isTimeOut() {
				return (DateTime.Now - lastAccess).TotalMinutes > _timeout;
			}

			object IDispatchMessageInspector.AfterReceiveRequest(
				ref System.ServiceModel.Channels.Message request, IClientChannel channel, InstanceContext instanceContext) {
				return null;
			}

			/// <summary>
			/// The stamp is taken when a reply goes out, not when a request arrives, so a
			/// long-running call counts as idle until it answers.
			/// </summary>
			void IDispatchMessageInspector.BeforeSendReply(
					ref System.ServiceModel.Channels.Message reply, object correlationState) {
				lastAccess = DateTime.Now;
			}			
		}

		private class TimeOutBehavior : IServiceBehavior {
			private TimeOutInspector if1;
			public TimeOutBehavior(TimeOutInspector ti) {
				this.if1 = ti;
			}
			void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, System.ServiceModel.Channels.BindingParameterCollection bindingParameters) {
			}
			void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) {
				// Adds the same inspector to each endpoint of each channel dispatcher, so every
				// hosted contract feeds one timestamp.
				foreach (var d in serviceHostBase.ChannelDispatchers)
					foreach (EndpointDispatcher c in ((ChannelDispatcher)d).Endpoints) 
						c.DispatchRuntime.MessageInspectors.Add(if1);
			}
			void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) {
			}
		}

		private class UPValidator : UserNamePasswordValidator {
			internal string user;
			internal string pass;
			public UPValidator() {
			}
			/// <summary>
			/// Both checks are exact, case-sensitive comparisons; a mismatch throws, which rejects
			/// the login, and the warning logs only the supplied user name.
			/// </summary>
			public override void Validate(string userName, string password) {
				if (!user.Equals(userName)) {
					logger.WarnFormat("ユーザ名間違い:" + userName);
					throw new Exception();
				}
				if (!pass.Equals(password)) {
					logger.WarnFormat("パスワード間違い:" + userName);
					throw new Exception();
				}
			}
		}

		/// <summary>
		/// Reads and writes go straight to the validator instance, so values set after setUserPass
		/// still apply to later logins.
		/// </summary>
		public string UserName {
			get { return upvalid.user; }
			set { upvalid.user = value; }
		}
		public string PassWd {
			get { return upvalid.pass; }
			set { upvalid.pass = value; }
		}

		public int TimeOut_M { get; set; }
		public int ServiceTimeOutMinute { get; set; }

		private TimeOutInspector toi;


		UPValidator upvalid = new UPValidator();

		public VAuditWcfManagerApp() {
			isValidUserPass = true;
		}
		public VAuditWcfManagerApp(Type serviceClass) : this() { this.serviceClass = serviceClass; }

		protected override void init() {
			base.init();
/*以下でAppServerが公開するwcfをIF単位で作りだす	*/
			Name = Name + "App";
			AddServiceEndpoint(typeof(Bravolia.Audit.Wcf.SystemSettingCtrl), "SystemSetting");
			AddServiceEndpoint(typeof(Bravolia.Audit.Wcf.ShareAuditCtrl), "ShareAudit");
			AddServiceEndpoint(typeof(Bravolia.Audit.Wcf.WarnObstacleCtrl), "WarnObstacle");
			AddServiceEndpoint(typeof(Bravolia.Audit.Wcf.LicenseSettingCtrl), "LicenseSetting");
			AddServiceEndpoint(typeof(Bravolia.Audit.Wcf.ManagedAgentServerCtrl), "ManagedAgentServer");
			AddServiceEndpoint(typeof(Bravolia.Audit.Wcf.AccessMonitoringCtrl), "AccessMonitoring");
			AddServiceEndpoint(typeof(Bravolia.Audit.Wcf.AttackDetectionCtrl), "AttackDetection");
			AddServiceEndpoint(typeof(Bravolia.Audit.Wcf.RestorationCtrl), "Restoration");
			if (!String.IsNullOrEmpty(PassWd)) {
				isValidUserPass = true;
			}
		}

		/// <summary>
		/// Each call adds another behavior to the collection while toi keeps only the newest
		/// inspector.
		/// </summary>
		public void setTimeOut(int minute, CancellationTokenSource tokenSource) {
			toi = new TimeOutInspector(minute, tokenSource);
			behaviors.Add(new TimeOutBehavior(toi));
		}
		public bool isTimeOut() {
			if (toi == null) return false;
			return toi.isTimeOut();
		}

		/// <summary>
		/// Only moves the stamp forward, so an older time never shortens the idle period;
		/// setTimeOut must run first, as toi is used without a null check.
		/// </summary>
		public void updateLastAccess(DateTime d) {
			if (toi.lastAccess < d) toi.lastAccess = d;
		}

		protected override void setUserPass(UserNamePasswordServiceCredential auth) {
			auth.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
			auth.CustomUserNamePasswordValidator = upvalid;
		}

		protected override void CloseHost(object sender, EventArgs e) {
			WCFServiceLocal.Abort();
			base.CloseHost(sender, e);
		}
		public override void Open(string hostname) {
			WCFServiceLocal.Init();
			base.Open(hostname);
		}
	}
}
