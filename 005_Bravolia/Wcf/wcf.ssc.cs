/*
 * Declares the WCF contract for system settings. It covers listing event log tables by type,
 * reading and writing agent settings, querying where DB data and archives are saved, sending a
 * test mail, and restoring, cancelling and deleting restored tables. It also covers making
 * archives, a data count log for a date, domain queries and a connection test, restarting a
 * monitor, temporary-directory checks and compression, and CSV output control. Every operation
 * takes MAServerId first, and only setRestore carries LicenseChecker.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;

using Common.Mail;
using Common.wcf;

namespace Bravolia.Audit.Wcf {
	[ServiceContract(Namespace="wcf",Name="SystemSettingCtrl")]
	public interface SystemSettingCtrl {
		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		List<EventLogTableBean> getTableList(String MAServerId, String table_type);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		ServiceSetting getAgentSetting(String MAServerId);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void setAgentSetting(String MAServerId, ServiceSetting setting);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		DBDataSavedDestinationInfo getDBDataSavedDistinationInfo(String MAServerId);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		ArchiveSavedDestinationInfo getArchiveSavedDestinationInfo(String MAServerId);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void sendMailTest(String MAServerId, MailSetting mail);

		/// <summary>
		/// setRestore and makeArchive take a list of tables. cancelRestore and deleteRestoredTable
		/// instead name a single table by table_type and table_number.
		/// </summary>
		[LicenseChecker]
		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void setRestore(String MAServerId, List<EventLogTableBean> targets);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void cancelRestore(String MAServerId, String table_type, int table_number);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void deleteRestoredTable(String MAServerId, String table_type, int table_number);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void makeArchive(String MAServerId, List<EventLogTableBean> targets);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		DataCountLogBean getDataCountLog(String MAServerId, DateTime date);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		string getDomainName(String MAServerId);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		bool isBelongToDomain(String MAServerId);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void conectDomainTest(String MAServerId, DomainSetting domainSetting);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void RestartEventSurveillantMonitor(String MAServerId);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		Boolean ExistsTmpDirFiles(String MAServerId, String path);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void checkCSVOutputSavedDestination(String MAServerId);

		/// <summary>
		/// The contract does not constrain command, so any Int32 is accepted at this layer.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void controlCSVOutput(String MAServerId, Int32 command);

		/// <summary>
		/// GetTmpDirCompressed reads a Boolean per server and CompressTmpDir writes one, so the two
		/// operations form a getter and setter pair.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		Boolean GetTmpDirCompressed(String MAServerId);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void CompressTmpDir(String MAServerId, Boolean compressed);
	}
}
