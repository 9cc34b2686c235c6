/*
 * Defines the data contracts the task service exchanges over WCF. Every request derives from
 * RequestMessage, with the session token and message id, and every response derives from
 * ResponseMessage, with the token, reply id and result flag. Each operation pairs a request with a
 * response; some add fields or a result enumeration, and many add nothing. The untyped ArrayList
 * members depend on KnownType attributes to carry anything beyond primitive values.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using BelveNex.Constructs.v11;

namespace BelveNex.Messages.WCF.AMTS
{
    #region Enumerations

    /// <summary>
    /// Members have no explicit values, so they number from zero in order: Accepted is 0 and is
    /// also the default, so a response whose ResultCode is never set reads Accepted.
    /// </summary>
    public enum AuthenticationResultCodes_t
    {
        Accepted,
        Rejected
    }

    /// <summary>
    /// Numbered 0 to 3 in order; Successful is 0 and the default, so a response whose Result is
    /// never set reports success.
    /// </summary>
    public enum TaskRunRequestResult_t
    {
        Successful,
        SuccessfulButLast1KStorageFailed,
        InvalidTaskID,
        UnableToRunBecauseLogonFailed
    }

    /// <summary>
    /// Success is 0 and the default, so a dequeue or stop response reports Success unless Result is
    /// set to Failure.
    /// </summary>
    public enum TaskServiceOperationResult_t
    {
        Success,
        Failure
    }

    #endregion

    #region Base Messages

    /// <summary>
    ///		What every request to the task service carries: the session token and the message id
    /// </summary>
    [DataContract]
    public class RequestMessage
    {
        /// <summary>
        /// The initializers give empty strings only when code constructs a message;
        /// DataContractSerializer does not run constructors or initializers, so a received request
        /// that omits Token or MessageID has null there.
        /// </summary>
        [DataMember] public string Token { get; set; } = string.Empty;
        [DataMember] public string MessageID { get; set; } = string.Empty;
    }

    /// <summary>
    ///		What every response of the task service carries
    /// </summary>
    [DataContract]
    public class ResponseMessage
    {
        /// <summary>
        /// Same rule as the request: empty strings on construction, but null if a received response
        /// omits the element.
        /// </summary>
        [DataMember] public string Token { get; set; } = string.Empty;
        [DataMember] public string ResponseToMessageID { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to false, so a response reports a failed result unless this is set.
        /// </summary>
        [DataMember] public bool ResponseResult { get; set; }
    }

    #endregion

    #region Messages with a body

    /// <summary>
    /// Derived data contracts serialize the base members first, then their own, each group in
    /// alphabetical order since no Order is set: MessageID, Token, then Password.
    /// </summary>
    [DataContract]
    public class AuthenticationRequestMessage : RequestMessage
    {
        [DataMember] public string Password { get; set; }
    }

    [DataContract]
    public class AuthenticationResponseMessage : ResponseMessage
    {
        [DataMember] public AuthenticationResultCodes_t ResultCode { get; set; }
    }

    /// <summary>
    /// KnownType lets the serializer accept VariableConstruct objects inside the object-typed
    /// Variables list; an element whose type is neither listed nor primitive makes serialization
    /// fail.
    /// </summary>
    [DataContract]
    [KnownType(typeof(VariableConstruct))]
    public class RunTaskRequestMessage : RequestMessage
    {
        [DataMember] public string TaskID { get; set; }
        [DataMember] public string TaskPath { get; set; }
        [DataMember] public string TaskName { get; set; }
        [DataMember] public string LogPath { get; set; }
        /// <summary>
        /// Unlike the lists in the other messages this has no initializer, so it is null until set.
        /// </summary>
        [DataMember] public ArrayList Variables { get; set; }
        [DataMember] public string LogonUsername { get; set; }
        [DataMember] public string LogonPassword { get; set; }
        [DataMember] public string LogonDomain { get; set; }
    }

    [DataContract]
    public class RunTaskResponseMessage : ResponseMessage
    {
        [DataMember] public TaskRunRequestResult_t Result { get; set; }
        [DataMember] public string InstanceID { get; set; }
    }

    /// <summary>
    /// Carries nothing beyond the base token and message id.
    /// </summary>
    [DataContract] public class GetTaskProcessingStatisticsRequestMessage : RequestMessage { }

    /// <summary>
    /// Both lists are object-typed, so RunningTaskConstruct and CompletedTaskConstruct are listed
    /// as known types for the serializer to accept them in either list.
    /// </summary>
    [DataContract]
    [KnownType(typeof(RunningTaskConstruct))]
    [KnownType(typeof(CompletedTaskConstruct))]
    public class GetTaskProcessingStatisticsResponseMessage : ResponseMessage
    {
        /// <summary>
        /// The initializers give empty lists on construction; a received response that omits either
        /// element leaves it null instead.
        /// </summary>
        [DataMember] public ArrayList RunningTasks { get; set; } = new ArrayList();
        [DataMember] public ArrayList CompletedTasks { get; set; } = new ArrayList();
    }

    [DataContract]
    public class DequeueTasksRequestMessage : RequestMessage
    {
        /// <summary>
        /// No KnownType is declared, so entries serialize only if they are primitive values such as
        /// strings; the list starts empty when constructed but is null if a received request omits
        /// it.
        /// </summary>
        [DataMember] public ArrayList InstanceIDsToDequeue { get; set; } = new ArrayList();
        [DataMember] public bool DequeueFromAPI { get; set; }
    }

    [DataContract]
    public class DequeueTasksResponseMessage : ResponseMessage
    {
        [DataMember] public TaskServiceOperationResult_t Result { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null when the response is constructed.
        /// </summary>
        [DataMember] public string ResponseErrorText { get; set; } = string.Empty;
    }

    [DataContract]
    public class StopRunningTasksRequestMessage : RequestMessage
    {
        /// <summary>
        /// Same rule as InstanceIDsToDequeue: primitive entries only, an empty list on
        /// construction.
        /// </summary>
        [DataMember] public ArrayList InstanceIDsToStop { get; set; } = new ArrayList();
    }

    [DataContract]
    public class StopRunningTasksResponseMessage : ResponseMessage
    {
        [DataMember] public TaskServiceOperationResult_t Result { get; set; }
        [DataMember] public string ResponseErrorText { get; set; } = string.Empty;
    }

    [DataContract]
    public class GetTaskHistoryEventsRequestMessage : RequestMessage
    {
        [DataMember] public string InstanceID { get; set; }
    }

    /// <summary>
    /// Events is object-typed, so TaskServiceTaskHistoryEventConstruct is listed as a known type
    /// for the serializer to accept it there.
    /// </summary>
    [DataContract]
    [KnownType(typeof(TaskServiceTaskHistoryEventConstruct))]
    public class GetTaskHistoryEventsResponseMessage : ResponseMessage
    {
        /// <summary>
        /// Empty on construction; null if a received response omits it.
        /// </summary>
        [DataMember] public ArrayList Events { get; set; } = new ArrayList();
    }

    [DataContract]
    public class SetTaskServicePreferencesRequestMessage : RequestMessage
    {
        /// <summary>
        /// Has no initializer, so Preferences is null unless set.
        /// </summary>
        [DataMember] public AgentPropertiesConstruct Preferences { get; set; }
    }

    [DataContract] public class SetTaskServicePreferencesResponseMessage : ResponseMessage { }
    [DataContract] public class GetTaskServicePreferencesRequestMessage : RequestMessage { }

    [DataContract]
    public class GetTaskServicePreferencesResponseMessage : ResponseMessage
    {
        /// <summary>
        /// Has no initializer, so Preferences is null unless set.
        /// </summary>
        [DataMember] public AgentPropertiesConstruct Preferences { get; set; }
    }

    [DataContract] public class GetHolidayFileRequestMessage : RequestMessage { }

    [DataContract]
    public class GetHolidayFileResponseMessage : ResponseMessage
    {
        /// <summary>
        /// Unlike HolidayFile in the set request, this has no initializer and is null until set.
        /// </summary>
        [DataMember] public string HolidayFile { get; set; }
    }

    [DataContract]
    public class SetHolidayFileRequestMessage : RequestMessage
    {
        /// <summary>
        /// Starts as an empty string when constructed, so a request built without it sends an empty
        /// value rather than null.
        /// </summary>
        [DataMember] public string HolidayFile { get; set; } = string.Empty;
    }

    [DataContract] public class SetHolidayFileResponseMessage : ResponseMessage { }
    [DataContract] public class GetTrialLicenseKeyRequestMessage : RequestMessage { }

    [DataContract]
    public class GetTrialLicenseKeyResponseMessage : ResponseMessage
    {
        [DataMember] public string TrialLicenseKey { get; set; }
    }

    #endregion

    #region Messages without a body

    /// <summary>
    /// Each type below adds no members, so its request carries only MessageID and Token and its
    /// response only ResponseResult, ResponseToMessageID and Token; each still needs DataContract,
    /// because a class deriving from a data contract must be one too for DataContractSerializer to
    /// accept it.
    /// </summary>
    [DataContract] public class ApplyLicenseKeyRequestMessage : RequestMessage { }
    [DataContract] public class ApplyLicenseKeyResponseMessage : ResponseMessage { }
    [DataContract] public class BackupRequestMessage : RequestMessage { }
    [DataContract] public class BackupResponseMessage : ResponseMessage { }
    [DataContract] public class CancelBackupRestoreRequestMessage : RequestMessage { }
    [DataContract] public class CancelBackupRestoreResponseMessage : ResponseMessage { }
    [DataContract] public class CopyTasksRequestMessage : RequestMessage { }
    [DataContract] public class CopyTasksResponseMessage : ResponseMessage { }
    [DataContract] public class DeleteFoldersRequestMessage : RequestMessage { }
    [DataContract] public class DeleteFoldersResponseMessage : ResponseMessage { }
    [DataContract] public class DeleteTasksRequestMessage : RequestMessage { }
    [DataContract] public class DeleteTasksResponseMessage : ResponseMessage { }
    [DataContract] public class DequeueAllTasksRequestMessage : RequestMessage { }
    [DataContract] public class DequeueAllTasksResponseMessage : ResponseMessage { }
    [DataContract] public class DequeueAndRunAllTasksRequestMessage : RequestMessage { }
    [DataContract] public class DequeueAndRunAllTasksResponseMessage : ResponseMessage { }
    [DataContract] public class DequeueAndRunTasksRequestMessage : RequestMessage { }
    [DataContract] public class DequeueAndRunTasksResponseMessage : ResponseMessage { }
    [DataContract] public class ExportTasksRequestMessage : RequestMessage { }
    [DataContract] public class ExportTasksResponseMessage : ResponseMessage { }
    [DataContract] public class FolderRequestMessage : RequestMessage { }
    [DataContract] public class FolderResponseMessage : ResponseMessage { }
    [DataContract] public class GetEventsRequestMessage : RequestMessage { }
    [DataContract] public class GetEventsResponseMessage : ResponseMessage { }
    [DataContract] public class GetFolderContentsRequestMessage : RequestMessage { }
    [DataContract] public class GetFolderContentsResponseMessage : ResponseMessage { }
    [DataContract] public class GetFolderPropertiesRequestMessage : RequestMessage { }
    [DataContract] public class GetFolderPropertiesResponseMessage : ResponseMessage { }
    [DataContract] public class GetFolderStructureRequestMessage : RequestMessage { }
    [DataContract] public class GetFolderStructureResponseMessage : ResponseMessage { }
    [DataContract] public class GetLicenseKeyInfoRequestMessage : RequestMessage { }
    [DataContract] public class GetLicenseKeyInfoResponseMessage : ResponseMessage { }
    [DataContract] public class GetMessagesRequestMessage : RequestMessage { }
    [DataContract] public class GetMessagesResponseMessage : ResponseMessage { }
    [DataContract] public class GetScheduledRunDatesRequestMessage : RequestMessage { }
    [DataContract] public class GetScheduledRunDatesResponseMessage : ResponseMessage { }
    [DataContract] public class GetTaskAndFolderNamesRequestMessage : RequestMessage { }
    [DataContract] public class GetTaskAndFolderNamesResponseMessage : ResponseMessage { }
    [DataContract] public class GetTaskErrorRecordsRequestMessage : RequestMessage { }
    [DataContract] public class GetTaskErrorRecordsResponseMessage : ResponseMessage { }
    [DataContract] public class GetTaskServiceInformationRequestMessage : RequestMessage { }
    [DataContract] public class GetTaskServiceInformationResponseMessage : ResponseMessage { }
    [DataContract] public class GetTaskStepsRequestMessage : RequestMessage { }
    [DataContract] public class GetTaskStepsResponseMessage : ResponseMessage { }
    [DataContract] public class GetTriggerDescriptionRequestMessage : RequestMessage { }
    [DataContract] public class GetTriggerDescriptionResponseMessage : ResponseMessage { }
    [DataContract] public class GetTriggerDescriptionsForTaskRequestMessage : RequestMessage { }
    [DataContract] public class GetTriggerDescriptionsForTaskResponseMessage : ResponseMessage { }
    [DataContract] public class GetTriggersForTaskServiceRequestMessage : RequestMessage { }
    [DataContract] public class GetTriggersForTaskServiceResponseMessage : ResponseMessage { }
    [DataContract] public class ImportTasksRequestMessage : RequestMessage { }
    [DataContract] public class ImportTasksResponseMessage : ResponseMessage { }
    [DataContract] public class LicenseRequestMessage : RequestMessage { }
    [DataContract] public class LicenseResponseMessage : ResponseMessage { }
    [DataContract] public class MoveTasksRequestMessage : RequestMessage { }
    [DataContract] public class MoveTasksResponseMessage : ResponseMessage { }
    [DataContract] public class RestoreRequestMessage : RequestMessage { }
    [DataContract] public class RestoreResponseMessage : ResponseMessage { }
    [DataContract] public class SetEnabledStateOfTasksRequestMessage : RequestMessage { }
    [DataContract] public class SetEnabledStateOfTasksResponseMessage : ResponseMessage { }
    [DataContract] public class SetEncryptedStateOfTaskRequestMessage : RequestMessage { }
    [DataContract] public class SetEncryptedStateOfTaskResponseMessage : ResponseMessage { }
    [DataContract] public class SetSystemTriggeringStateRequestMessage : RequestMessage { }
    [DataContract] public class SetSystemTriggeringStateResponseMessage : ResponseMessage { }
    [DataContract] public class SetTaskStepsRequestMessage : RequestMessage { }
    [DataContract] public class SetTaskStepsResponseMessage : ResponseMessage { }
    [DataContract] public class StopAllRunningTasksRequestMessage : RequestMessage { }
    [DataContract] public class StopAllRunningTasksResponseMessage : ResponseMessage { }
    [DataContract] public class TaskRequestMessage : RequestMessage { }
    [DataContract] public class TaskResponseMessage : ResponseMessage { }
    [DataContract] public class ValidateTaskPasswordRequestMessage : RequestMessage { }
    [DataContract] public class ValidateTaskPasswordResponseMessage : ResponseMessage { }

    #endregion
}
