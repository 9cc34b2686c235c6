/*
 * Defines two interfaces that expose the same task-service operations in two forms, covering
 * authentication, task and folder management, queueing, backup, holiday files and licensing. IAMTS
 * is a COM interface whose methods each take a request message plus an AMTSSession, while
 * IAMTSHTTPServiceContract is a WCF service contract whose operations take the request message
 * alone. Each request type is paired with its own response type, except that AddTask, ModifyTask
 * and GetTask share one pair and AddFolder, ModifyFolder and GetFolder share another. The WCF
 * contract carries one extra operation, GetTrialLicenseKey.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using BelveNex.Messages.WCF.AMTS;

namespace BelveNex.Communications.Server.AMTS
{   
	/// <summary>
	/// The fixed Guid is the COM identity that clients bind to. InterfaceIsIUnknown makes this a
	/// vtable-only interface with no IDispatch, so late-bound COM clients such as scripts cannot
	/// call it. Vtable slots follow declaration order, so inserting, removing or reordering members
	/// under the same Guid shifts the slots that compiled clients call.
	/// </summary>
	[ComVisibleAttribute(true), Guid("935FA525-4D21-4C98-9ECF-B7DB5886EA5C")]
	[InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
	public interface IAMTS
	{
		 /// <summary>
		 /// Every method here takes the caller's AMTSSession as an explicit second argument, so a
		 /// COM caller supplies its session alongside each request; no operation in the WCF
		 /// contract below has such a parameter.
		 /// </summary>
		 AuthenticationResponseMessage Authenticate (AuthenticationRequestMessage Request, AMTSSession theSession);
		 GetFolderStructureResponseMessage GetFolderStructure (GetFolderStructureRequestMessage Request, AMTSSession theSession);
		 /// <summary>
		 /// AddTask, ModifyTask and GetTask all take TaskRequestMessage and return
		 /// TaskResponseMessage, so a change to either message type alters all three operations
		 /// here and their WCF counterparts at once.
		 /// </summary>
		 TaskResponseMessage AddTask (TaskRequestMessage Request, AMTSSession theSession);
		 TaskResponseMessage ModifyTask (TaskRequestMessage Request, AMTSSession theSession);
		 TaskResponseMessage GetTask (TaskRequestMessage Request, AMTSSession theSession);
		 DeleteTasksResponseMessage DeleteTasks (DeleteTasksRequestMessage Request, AMTSSession theSession);
		 SetEnabledStateOfTasksResponseMessage SetEnabledStateOfTasks (SetEnabledStateOfTasksRequestMessage Request, AMTSSession theSession);
		 SetEncryptedStateOfTaskResponseMessage SetEncryptedStateOfTask (SetEncryptedStateOfTaskRequestMessage Request, AMTSSession theSession);
		 ValidateTaskPasswordResponseMessage ValidateTaskPassword (ValidateTaskPasswordRequestMessage Request, AMTSSession theSession);
		 /// <summary>
		 /// The folder operations share FolderRequestMessage and FolderResponseMessage in the same
		 /// way as the task trio above, while DeleteFolders uses its own request and response pair.
		 /// </summary>
		 FolderResponseMessage AddFolder (FolderRequestMessage Request, AMTSSession theSession);
		 FolderResponseMessage ModifyFolder (FolderRequestMessage Request, AMTSSession theSession);
		 FolderResponseMessage GetFolder (FolderRequestMessage Request, AMTSSession theSession);
		 DeleteFoldersResponseMessage DeleteFolders (DeleteFoldersRequestMessage Request, AMTSSession theSession);
		 SetSystemTriggeringStateResponseMessage SetSystemTriggeringState (SetSystemTriggeringStateRequestMessage Request, AMTSSession theSession);
		 SetTaskServicePreferencesResponseMessage SetTaskServicePreferences (SetTaskServicePreferencesRequestMessage Request, AMTSSession theSession);
		 GetTaskServicePreferencesResponseMessage GetTaskServicePreferences (GetTaskServicePreferencesRequestMessage Request, AMTSSession theSession);
		 GetTriggerDescriptionsForTaskResponseMessage GetTriggerDescriptionsForTask (GetTriggerDescriptionsForTaskRequestMessage Request, AMTSSession theSession);
		 GetTriggerDescriptionResponseMessage GetTriggerDescription (GetTriggerDescriptionRequestMessage Request, AMTSSession theSession);
		 GetTaskServiceInformationResponseMessage GetTaskServiceInformation (GetTaskServiceInformationRequestMessage Request, AMTSSession theSession);
		 GetTriggersForTaskServiceResponseMessage GetTriggersForTaskService (GetTriggersForTaskServiceRequestMessage Request, AMTSSession theSession);
		 GetFolderContentsResponseMessage GetFolderContents (GetFolderContentsRequestMessage Request, AMTSSession theSession);
		 RunTaskResponseMessage RunTask (RunTaskRequestMessage Request, AMTSSession theSession);
		 /// <summary>
		 /// GetTaskHistoryEvents precedes GetEvents here, the reverse of the WCF contract below; in
		 /// this interface the order fixes each method's vtable slot.
		 /// </summary>
		 GetTaskHistoryEventsResponseMessage GetTaskHistoryEvents (GetTaskHistoryEventsRequestMessage Request, AMTSSession theSession);
		 GetEventsResponseMessage GetEvents (GetEventsRequestMessage Request, AMTSSession theSession);
		 ExportTasksResponseMessage ExportTasks (ExportTasksRequestMessage Request, AMTSSession theSession);
		 ImportTasksResponseMessage ImportTasks (ImportTasksRequestMessage Request, AMTSSession theSession);
		 GetTaskProcessingStatisticsResponseMessage GetTaskProcessingStatistics (GetTaskProcessingStatisticsRequestMessage Request, AMTSSession theSession);
		 GetFolderPropertiesResponseMessage GetFolderProperties (GetFolderPropertiesRequestMessage Request, AMTSSession theSession);
		 BackupResponseMessage Backup (BackupRequestMessage Request, AMTSSession theSession);
		 RestoreResponseMessage Restore (RestoreRequestMessage Request, AMTSSession theSession);
		 CancelBackupRestoreResponseMessage CancelBackupRestore (CancelBackupRestoreRequestMessage Request, AMTSSession theSession);
		 GetMessagesResponseMessage GetMessages (GetMessagesRequestMessage Request, AMTSSession theSession);
		 StopAllRunningTasksResponseMessage StopAllRunningTasks (StopAllRunningTasksRequestMessage Request, AMTSSession theSession);
		 StopRunningTasksResponseMessage StopRunningTasks (StopRunningTasksRequestMessage Request, AMTSSession theSession);
		 DequeueAllTasksResponseMessage DequeueAllTasks (DequeueAllTasksRequestMessage Request, AMTSSession theSession);
		 DequeueTasksResponseMessage DequeueTasks (DequeueTasksRequestMessage Request, AMTSSession theSession);
		 DequeueAndRunTasksResponseMessage DequeueAndRunTasks (DequeueAndRunTasksRequestMessage Request, AMTSSession theSession);
		 DequeueAndRunAllTasksResponseMessage DequeueAndRunAllTasks (DequeueAndRunAllTasksRequestMessage Request, AMTSSession theSession);
		 GetTaskStepsResponseMessage GetTaskSteps (GetTaskStepsRequestMessage Request, AMTSSession theSession);
		 SetTaskStepsResponseMessage SetTaskSteps (SetTaskStepsRequestMessage Request, AMTSSession theSession);
		 CopyTasksResponseMessage CopyTasks (CopyTasksRequestMessage Request, AMTSSession theSession);
		 MoveTasksResponseMessage MoveTasks (MoveTasksRequestMessage Request, AMTSSession theSession);
		 GetScheduledRunDatesResponseMessage GetScheduledRunDates (GetScheduledRunDatesRequestMessage Request, AMTSSession theSession);
		 GetTaskAndFolderNamesResponseMessage GetTaskAndFolderNames (GetTaskAndFolderNamesRequestMessage Request, AMTSSession theSession);
		 GetTaskErrorRecordsResponseMessage GetTaskErrorRecords (GetTaskErrorRecordsRequestMessage Request, AMTSSession theSession);
		 LicenseResponseMessage License (LicenseRequestMessage Request, AMTSSession theSession);
		 GetHolidayFileResponseMessage GetHolidayFile (GetHolidayFileRequestMessage Request, AMTSSession theSession);
		 SetHolidayFileResponseMessage SetHolidayFile (SetHolidayFileRequestMessage Request, AMTSSession theSession);
		 ApplyLicenseKeyResponseMessage ApplyLicenseKey (ApplyLicenseKeyRequestMessage Request, AMTSSession theSession);
		 /// <summary>
		 /// A member appended after this one leaves the existing vtable slots in place, whereas a
		 /// member inserted earlier moves every later slot for already compiled clients.
		 /// </summary>
		 GetLicenseKeyInfoResponseMessage GetLicenseKeyInfo (GetLicenseKeyInfoRequestMessage Request, AMTSSession theSession);

	}		
	/// <summary>
	/// No Name or Namespace is set, so this contract's wire identity comes from the default
	/// namespace and the interface name, and each operation's action comes from its method name;
	/// renaming the interface or a method therefore changes what clients must send. It is also
	/// marked ComVisible with its own Guid, and because it has no InterfaceType attribute it gets
	/// the default dual COM interface.
	/// </summary>
	[ServiceContract]
	[ComVisible(true), Guid("AFBB6103-39AC-4CCF-BEFB-9BE2DE839BF4")]
	public interface IAMTSHTTPServiceContract
	{
		/// <summary>
		/// Every operation here is request-reply because IsOneWay is left false, so the client
		/// blocks until the typed response message arrives or the call faults. Operation names must
		/// stay distinct, because WCF rejects overloaded names unless OperationContract.Name
		/// separates them.
		/// </summary>
		[OperationContract]
		 AuthenticationResponseMessage Authenticate (AuthenticationRequestMessage Request);
		/// <summary>
		/// Each operation here has a matching IAMTS method with the same name and message types
		/// that also takes an AMTSSession, so a new operation added to one interface does not
		/// appear in the other until it is declared there too.
		/// </summary>
		[OperationContract]
		 GetFolderStructureResponseMessage GetFolderStructure (GetFolderStructureRequestMessage Request);
		[OperationContract]
		 TaskResponseMessage AddTask (TaskRequestMessage Request);
		[OperationContract]
		 TaskResponseMessage ModifyTask (TaskRequestMessage Request);
		[OperationContract]
		 TaskResponseMessage GetTask (TaskRequestMessage Request);
		[OperationContract]
		 DeleteTasksResponseMessage DeleteTasks (DeleteTasksRequestMessage Request);
		[OperationContract]
		 SetEnabledStateOfTasksResponseMessage SetEnabledStateOfTasks (SetEnabledStateOfTasksRequestMessage Request);
		[OperationContract]
		 SetEncryptedStateOfTaskResponseMessage SetEncryptedStateOfTask (SetEncryptedStateOfTaskRequestMessage Request);
		[OperationContract]
		 ValidateTaskPasswordResponseMessage ValidateTaskPassword (ValidateTaskPasswordRequestMessage Request);
		[OperationContract]
		 FolderResponseMessage AddFolder (FolderRequestMessage Request);
		[OperationContract]
		 FolderResponseMessage ModifyFolder (FolderRequestMessage Request);
		[OperationContract]
		 FolderResponseMessage GetFolder (FolderRequestMessage Request);
		[OperationContract]
		 DeleteFoldersResponseMessage DeleteFolders (DeleteFoldersRequestMessage Request);
		[OperationContract]
		 SetSystemTriggeringStateResponseMessage SetSystemTriggeringState (SetSystemTriggeringStateRequestMessage Request);
		[OperationContract]
		 SetTaskServicePreferencesResponseMessage SetTaskServicePreferences (SetTaskServicePreferencesRequestMessage Request);
		[OperationContract]
		 GetTaskServicePreferencesResponseMessage GetTaskServicePreferences (GetTaskServicePreferencesRequestMessage Request);
		[OperationContract]
		 GetTriggerDescriptionsForTaskResponseMessage GetTriggerDescriptionsForTask (GetTriggerDescriptionsForTaskRequestMessage Request);
		[OperationContract]
		 GetTriggerDescriptionResponseMessage GetTriggerDescription (GetTriggerDescriptionRequestMessage Request);
		[OperationContract]
		 GetTaskServiceInformationResponseMessage GetTaskServiceInformation (GetTaskServiceInformationRequestMessage Request);
		[OperationContract]
		 GetTriggersForTaskServiceResponseMessage GetTriggersForTaskService (GetTriggersForTaskServiceRequestMessage Request);
		[OperationContract]
		 GetFolderContentsResponseMessage GetFolderContents (GetFolderContentsRequestMessage Request);
		[OperationContract]
		 RunTaskResponseMessage RunTask (RunTaskRequestMessage Request);
		/// <summary>
		/// GetEvents comes before GetTaskHistoryEvents here, the reverse of IAMTS. WCF dispatches
		/// by action rather than position, but because this interface is also COM-visible, its
		/// vtable follows this order.
		/// </summary>
		[OperationContract]
		 GetEventsResponseMessage GetEvents (GetEventsRequestMessage Request);
		[OperationContract]
		 GetTaskHistoryEventsResponseMessage GetTaskHistoryEvents (GetTaskHistoryEventsRequestMessage Request);
		[OperationContract]
		 ExportTasksResponseMessage ExportTasks (ExportTasksRequestMessage Request);
		[OperationContract]
		 ImportTasksResponseMessage ImportTasks (ImportTasksRequestMessage Request);
		[OperationContract]
		 GetTaskProcessingStatisticsResponseMessage GetTaskProcessingStatistics (GetTaskProcessingStatisticsRequestMessage Request);
		[OperationContract]
		 GetFolderPropertiesResponseMessage GetFolderProperties (GetFolderPropertiesRequestMessage Request);
		[OperationContract]
		 BackupResponseMessage Backup (BackupRequestMessage Request);
		[OperationContract]
		 RestoreResponseMessage Restore (RestoreRequestMessage Request);
		[OperationContract]
		 CancelBackupRestoreResponseMessage CancelBackupRestore (CancelBackupRestoreRequestMessage Request);
		[OperationContract]
		 GetMessagesResponseMessage GetMessages (GetMessagesRequestMessage Request);
		[OperationContract]
		 StopAllRunningTasksResponseMessage StopAllRunningTasks (StopAllRunningTasksRequestMessage Request);
		[OperationContract]
		 StopRunningTasksResponseMessage StopRunningTasks (StopRunningTasksRequestMessage Request);
		[OperationContract]
		 DequeueAllTasksResponseMessage DequeueAllTasks (DequeueAllTasksRequestMessage Request);
		[OperationContract]
		 DequeueTasksResponseMessage DequeueTasks (DequeueTasksRequestMessage Request);
		[OperationContract]
		 DequeueAndRunTasksResponseMessage DequeueAndRunTasks (DequeueAndRunTasksRequestMessage Request);
		[OperationContract]
		 DequeueAndRunAllTasksResponseMessage DequeueAndRunAllTasks (DequeueAndRunAllTasksRequestMessage Request);
		[OperationContract]
		 GetTaskStepsResponseMessage GetTaskSteps (GetTaskStepsRequestMessage Request);
		[OperationContract]
		 SetTaskStepsResponseMessage SetTaskSteps (SetTaskStepsRequestMessage Request);
		[OperationContract]
		 CopyTasksResponseMessage CopyTasks (CopyTasksRequestMessage Request);
		[OperationContract]
		 MoveTasksResponseMessage MoveTasks (MoveTasksRequestMessage Request);
		[OperationContract]
		 GetScheduledRunDatesResponseMessage GetScheduledRunDates (GetScheduledRunDatesRequestMessage Request);
		[OperationContract]
		 GetTaskAndFolderNamesResponseMessage GetTaskAndFolderNames (GetTaskAndFolderNamesRequestMessage Request);
		[OperationContract]
		 GetTaskErrorRecordsResponseMessage GetTaskErrorRecords (GetTaskErrorRecordsRequestMessage Request);
		[OperationContract]
		 LicenseResponseMessage License (LicenseRequestMessage Request);
		[OperationContract]
		 GetHolidayFileResponseMessage GetHolidayFile (GetHolidayFileRequestMessage Request);
		[OperationContract]
		 SetHolidayFileResponseMessage SetHolidayFile (SetHolidayFileRequestMessage Request);
		[OperationContract]
		 ApplyLicenseKeyResponseMessage ApplyLicenseKey (ApplyLicenseKeyRequestMessage Request);
		[OperationContract]
		 GetLicenseKeyInfoResponseMessage GetLicenseKeyInfo (GetLicenseKeyInfoRequestMessage Request);
		/// <summary>
		/// GetTrialLicenseKey is declared only in this contract and has no counterpart method in
		/// IAMTS.
		/// </summary>
		[OperationContract]
		 GetTrialLicenseKeyResponseMessage GetTrialLicenseKey (GetTrialLicenseKeyRequestMessage Request);

	}	
}
