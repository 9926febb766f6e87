/*
 * Declares a WCF contract with two operations. The first is a license-checked fetch of
 * share-content access records, filtered by search conditions and a target. The second cancels a
 * fetch by its CancelId.
 */
using Common.wcf;
using System;
using System.ServiceModel;
using System.Collections.Generic;

namespace Bravolia.Audit.Wcf {
	[ServiceContract(Namespace="wcf", Name="ShareAuditCtrl")]
	public interface ShareAuditCtrl {
		[LicenseChecker]
		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		List<ShareContentAccess> getSareList(String MAServerId, AuditLogSearchConditions searchConditions, AuditLogTargetInfo searchTargetInfo);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void cancelGetShareList(String MAServerId, String CancelId);

	}
}
