/*
 * Declares two WCF duplex service contracts whose operation lists match signature for signature,
 * covering the session, query, task-control, queue and triggering operations. They differ only in
 * the callback contract each one names, so a host can expose either shape to clients. Because each
 * attribute sets CallbackContract, any endpoint built on them needs a binding that supports duplex
 * communication.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using BelveNex.Messages.WCF.AMEM;


// Our service contract
namespace BelveNex.Communications.Server.AMEM
{	
	/// <summary>
	/// The callback interface named here is the type whose methods the service can invoke on the
	/// connected client, and WCF refuses to open an endpoint for this contract over a binding
	/// without duplex support.
	/// </summary>
	[ServiceContract (CallbackContract = typeof (I_AMEM_PIPE_CallbackContract2))]
	public interface I_AMEM_PIPE_ServiceContract2
	{
		[OperationContract]
		 void OpenSessionRequest ();
		[OperationContract]
		 QueryTriggersResponseMessage QueryTriggers (QueryTriggersRequestMessage Request);
		[OperationContract]
		 QueryRunningTasksSnapshotResponseMessage QueryRunningTasksSnapshot (QueryRunningTasksSnapshotRequestMessage Request);
		[OperationContract]
		 QueryServiceSettingsResponseMessage QueryServiceSettings (QueryServiceSettingsRequestMessage Request);
		[OperationContract]
		 ExecuteTaskResponseMessage ExecuteTask (ExecuteTaskRequestMessage Request);
		[OperationContract]
		 StopTaskInstanceResponseMessage StopTaskInstance (StopTaskInstanceRequestMessage Request);
		[OperationContract]
		 NotifyThatTriggerFiredResponseMessage NotifyThatTriggerFired (NotifyThatTriggerFiredRequestMessage Request);
		/// <summary>
		/// Parameters typed as Object are serialized by their runtime type, so each concrete type
		/// passed here must be known to the serializer or the call fails. These void operations are
		/// still request-reply because IsOneWay is left false, so the caller waits for the reply.
		/// </summary>
		[OperationContract]
		 void NotifyThatTaskEnded (Object Request);
		[OperationContract]
		 void NotifyOfSessionID (Object Request);
		[OperationContract]
		 void RemoveTaskFromQueue (Object Request);
		[OperationContract]
		 void RemoveAllTasksFromQueue (Object Request);
		[OperationContract]
		 void ForceTaskFromQueue (Object Request);
		[OperationContract]
		 void SuspendProcessing (Object Request);
		[OperationContract]
		 void ResumeProcessing (Object Request);
		[OperationContract]
		 ToggleTriggeringResponseMessage ToggleTriggering (ToggleTriggeringRequestMessage Request);
		[OperationContract]
		 void EnableTask (Object Request);
	}	
	/// <summary>
	/// Mirrors the contract above operation for operation, with only the callback type differing,
	/// so a client written against either one exchanges the same request and reply messages.
	/// </summary>
	[ServiceContract (CallbackContract = typeof (I_AMEM_PIPE_CallbackContract3))]
	public interface I_AMEM_PIPE_ServiceContract3
	{
		[OperationContract]
		 void OpenSessionRequest ();
		[OperationContract]
		 QueryTriggersResponseMessage QueryTriggers (QueryTriggersRequestMessage Request);
		[OperationContract]
		 QueryRunningTasksSnapshotResponseMessage QueryRunningTasksSnapshot (QueryRunningTasksSnapshotRequestMessage Request);
		[OperationContract]
		 QueryServiceSettingsResponseMessage QueryServiceSettings (QueryServiceSettingsRequestMessage Request);
		[OperationContract]
		 ExecuteTaskResponseMessage ExecuteTask (ExecuteTaskRequestMessage Request);
		[OperationContract]
		 StopTaskInstanceResponseMessage StopTaskInstance (StopTaskInstanceRequestMessage Request);
		[OperationContract]
		 NotifyThatTriggerFiredResponseMessage NotifyThatTriggerFired (NotifyThatTriggerFiredRequestMessage Request);
		[OperationContract]
		 void NotifyThatTaskEnded (Object Request);
		[OperationContract]
		 void NotifyOfSessionID (Object Request);
		[OperationContract]
		 void RemoveTaskFromQueue (Object Request);
		[OperationContract]
		 void RemoveAllTasksFromQueue (Object Request);
		[OperationContract]
		 void ForceTaskFromQueue (Object Request);
		[OperationContract]
		 void SuspendProcessing (Object Request);
		[OperationContract]
		 void ResumeProcessing (Object Request);
		[OperationContract]
		 ToggleTriggeringResponseMessage ToggleTriggering (ToggleTriggeringRequestMessage Request);
		[OperationContract]
		 void EnableTask (Object Request);
	}
}
