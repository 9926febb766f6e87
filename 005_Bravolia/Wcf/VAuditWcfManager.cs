/*
 * Configures the WCF binding for the agent service. It names the service and adjusts the base
 * class's HTTP binding for streamed transfer with long timeouts and a larger allowed clock skew,
 * wrapping it in a custom binding.
 */
using Common;
using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Bravolia.Audit.Wcf
{
    public abstract class VAuditWcfManager : AbstWCFManager
    {

        private static readonly ILogger logger = LogManager.GetLogger();

        /// <summary>
        /// Static and shared by all instances, and read each time a binding is created. It sets
        /// three minutes for open, send and receive.
        /// </summary>
        public static TimeSpan BindingTimeout = new TimeSpan(0, 3, 0);

        public VAuditWcfManager() : base()
        {}

        protected override void init()
        {
            Name = "VAuditAgent";
            Namespace = "wcf";
        }

        public override Binding createBinding(bool isSecure)
        {
            // The cast assumes the base class builds a BasicHttpBinding. Streamed transfer with an
            // unbounded received size lets large results pass without being buffered whole; in
            // streamed mode MaxBufferSize limits only the buffered headers.
            BasicHttpBinding httpBinding = (BasicHttpBinding)base.createBinding(isSecure);
            httpBinding.TransferMode = TransferMode.Streamed;
            httpBinding.ReceiveTimeout = BindingTimeout;
            httpBinding.SendTimeout = BindingTimeout;
            httpBinding.OpenTimeout = BindingTimeout;
            httpBinding.MaxBufferSize = 102400;
            httpBinding.MaxBufferPoolSize = 1024000;
            httpBinding.MaxReceivedMessageSize = Int64.MaxValue;

            CustomBinding customBinding = new CustomBinding(httpBinding);
            customBinding.Name = Name;
            customBinding.Namespace = Namespace;

            // Wrapping in a CustomBinding exposes the security element, whose allowed clock
            // difference between client and service is raised to one hour on both sides.
            if (isSecure)
            {
                var transport = customBinding.Elements.Find<TransportSecurityBindingElement>();
                transport.LocalClientSettings.MaxClockSkew = new TimeSpan(1, 0, 0);
                transport.LocalServiceSettings.MaxClockSkew = new TimeSpan(1, 0, 0);
            }

            return customBinding;
        }
    }
}
