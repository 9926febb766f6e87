/*
 * Declares a WCF contract with two server-scoped operations: forcing a restoration, and starting
 * index creation over a list of EventLogTableBean targets.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;

using Common.Mail;
using Common.wcf;

namespace Bravolia.Audit.Wcf {
	[ServiceContract(Namespace="wcf",Name="RestorationCtrl")]
	public interface RestorationCtrl {
		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void forceRestoration(String MAServerId);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void startCreateIndex(String MAServerId, List<EventLogTableBean> targets);

	}
}
