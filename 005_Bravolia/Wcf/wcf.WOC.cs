/*
 * Declares a WCF contract for warning and obstacle entries. It lists the current entries and the
 * logged ones, each with a boolean ordering flag, and deletes either one log entry by its numeric
 * id or all of a server's log entries.
 */
using Common.wcf;
using System.ServiceModel;
using System.Collections.Generic;

namespace Bravolia.Audit.Wcf
{
	[ServiceContract(Namespace="wcf", Name="WarnObstacleCtrl")]
	public interface WarnObstacleCtrl
	{
		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		List<WarnObstacleBean> getWarnObstacleList(string MAServerId, bool is_desc_of_occurr_date);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		List<WarnObstacleLogBean> getWarnObstacleLogList(string MAServerId, bool is_desc_of_solved_date);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void deleteWarnObstacleLog(string MAServerId, long id);

		[OperationContract]
		[FaultContract(typeof(ErrorInfo))]
		void deleteAllWarnObstacleLog(string MAServerId);
	}
}
