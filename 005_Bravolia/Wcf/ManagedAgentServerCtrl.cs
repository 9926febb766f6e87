/*
 * Declares a WCF service contract for the set of managed agent servers. It covers listing servers
 * and their info, adding, updating and deleting them in batches, checking one server, stopping and
 * retrying its connection, reloading its info, and reading or writing a proxy. Only
 * addManagedAgentServer carries LicenseChecker.
 */
using Common.wcf;
using System;
using System.ServiceModel;
using System.Collections.Generic;

namespace Bravolia.Audit.Wcf
{
    [ServiceContract(Namespace = "wcf", Name = "ManagedAgentServerCtrl")]
    public interface ManagedAgentServerCtrl
    {
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        List<ManagedAgentServerInfo> getManagedAgentServerInfoList();

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        List<ManagedAgentServer> getManagedAgentServerList();

        /// <summary>
        /// Add and update take a List, so several servers go in one call, and add returns a String.
        /// </summary>
        [LicenseChecker]
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        String addManagedAgentServer(List<ManagedAgentServer> server);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        void updateManagedAgentServer(List<ManagedAgentServer> server);

        /// <summary>
        /// Although it is named in the singular, MAServerId here is a list of ids, so one call can
        /// delete several servers.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        void deleteManagedAgentServer(List<String> MAServerId);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        bool checkManagedAgentServer(ManagedAgentServer server);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        void stopConnection(String MAServerId);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        void tryConnection(String MAServerId);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        ManagedAgentServerInfo getManagedAgentServerInfo(String MAServerId);

        /// <summary>
        /// The proxy getter and setter take no server id, so this contract does not key the
        /// ProxySetting by server.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        void setManagedAgentProxy(ProxySetting proxy);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        ProxySetting getManagedAgentProxy();

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        ManagedAgentServerInfo ReloadManagedAgentServerInfo(String serverId);
    }
}
