// Stand-in for the task service, the host program that creates the AMTS server and implements
// IAMTS; it is not in this repository. It accepts one remote-administration password and runs
// tasks one at a time, each for a fixed duration, keeping everything in memory. Operations
// that the communications layer only hands on are answered with an empty successful response.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelveNex.Communications.Server.AMTS;
using BelveNex.Communications.Server.AMTS.Desktop.API;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF.AMTS;
using BelveNex.Utilities.v11;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelveNex.TaskService
{
    public class TaskServiceStandIn : IAMTS
    {
        #region Nested Types

        private class Instance
        {
            public RunningTaskConstruct Task;
            public ArrayList Variables;
            public string LogPath;
            public string Account;
            public Timer Timer;
        }

        #endregion

        #region Data Members

        private readonly string m_Password;
        private readonly TimeSpan m_RunDuration;
        private readonly object m_Lock = new object();
        private Instance m_Running = null;
        private readonly List<Instance> m_Queued = new List<Instance>();
        private readonly ArrayList m_Completed = new ArrayList();
        private readonly ArrayList m_Events = new ArrayList();
        private AgentPropertiesConstruct m_Preferences = null;
        private string m_HolidayFile = null;
        private string m_EventLogSource = "Belvenex 2022";

        #endregion

        #region Constructors

        /// <summary>
        ///		Creates a task service that accepts the password and whose runs last the duration
        /// </summary>
        public TaskServiceStandIn(string password, TimeSpan runDuration)
        {
            m_Password = password;
            m_RunDuration = runDuration;
        }

        #endregion

        #region Sessions and Task Runs

        public AuthenticationResponseMessage Authenticate(AuthenticationRequestMessage Request, AMTSSession theSession)
        {
            AuthenticationResponseMessage response = Answer<AuthenticationResponseMessage>();
            response.ResultCode = Request.Password == m_Password ? AuthenticationResultCodes_t.Accepted : AuthenticationResultCodes_t.Rejected;
            return response;
        }

        public RunTaskResponseMessage RunTask(RunTaskRequestMessage Request, AMTSSession theSession)
        {
            RunTaskResponseMessage response = Answer<RunTaskResponseMessage>();
            if (string.IsNullOrEmpty(Request.TaskID) && !File.Exists(Request.TaskPath))
            {
                response.Result = TaskRunRequestResult_t.InvalidTaskID;
                return response;
            }

            Instance instance = new Instance
            {
                Task = new RunningTaskConstruct
                {
                    InstanceID = Guid.NewGuid().ToString(),
                    TaskName = Request.TaskName ?? Request.TaskID,
                    TaskPath = Request.TaskPath,
                    IsQueued = true
                },
                Variables = Request.Variables,
                LogPath = Request.LogPath,
                Account = string.Join("\\", new[] { Request.LogonDomain, Request.LogonUsername }.Where(part => !string.IsNullOrEmpty(part)))
            };
            lock (m_Lock)
            {
                m_Queued.Add(instance);
                StartNext();
            }

            response.Result = TaskRunRequestResult_t.Successful;
            response.InstanceID = instance.Task.InstanceID;
            return response;
        }

        public GetTaskProcessingStatisticsResponseMessage GetTaskProcessingStatistics(GetTaskProcessingStatisticsRequestMessage Request, AMTSSession theSession)
        {
            GetTaskProcessingStatisticsResponseMessage response = Answer<GetTaskProcessingStatisticsResponseMessage>();
            lock (m_Lock)
            {
                if (m_Running != null)
                    response.RunningTasks.Add(m_Running.Task);
                foreach (Instance instance in m_Queued)
                    response.RunningTasks.Add(instance.Task);
                response.CompletedTasks.AddRange(m_Completed);
            }
            return response;
        }

        public StopRunningTasksResponseMessage StopRunningTasks(StopRunningTasksRequestMessage Request, AMTSSession theSession)
        {
            StopRunningTasksResponseMessage response = Answer<StopRunningTasksResponseMessage>();
            string errorText;
            response.Result = StopEach(Request.InstanceIDsToStop, false, out errorText);
            response.ResponseErrorText = errorText;
            return response;
        }

        public DequeueTasksResponseMessage DequeueTasks(DequeueTasksRequestMessage Request, AMTSSession theSession)
        {
            DequeueTasksResponseMessage response = Answer<DequeueTasksResponseMessage>();
            string errorText;
            response.Result = StopEach(Request.InstanceIDsToDequeue, true, out errorText);
            response.ResponseErrorText = errorText;
            return response;
        }

        public GetTaskHistoryEventsResponseMessage GetTaskHistoryEvents(GetTaskHistoryEventsRequestMessage Request, AMTSSession theSession)
        {
            GetTaskHistoryEventsResponseMessage response = Answer<GetTaskHistoryEventsResponseMessage>();
            lock (m_Lock)
                response.Events.AddRange(m_Events);
            return response;
        }

        #endregion

        #region Preferences and Holiday File

        public SetTaskServicePreferencesResponseMessage SetTaskServicePreferences(SetTaskServicePreferencesRequestMessage Request, AMTSSession theSession)
        {
            m_Preferences = Request.Preferences;
            return Answer<SetTaskServicePreferencesResponseMessage>();
        }

        public GetTaskServicePreferencesResponseMessage GetTaskServicePreferences(GetTaskServicePreferencesRequestMessage Request, AMTSSession theSession)
        {
            GetTaskServicePreferencesResponseMessage response = Answer<GetTaskServicePreferencesResponseMessage>();
            //	A copy: the caller decrypts what it is given, and the kept preferences stay as received
            if (m_Preferences != null)
                response.Preferences = new AgentPropertiesConstruct { DefaultUserPassword = m_Preferences.DefaultUserPassword };
            return response;
        }

        public SetHolidayFileResponseMessage SetHolidayFile(SetHolidayFileRequestMessage Request, AMTSSession theSession)
        {
            m_HolidayFile = Request.HolidayFile;
            return Answer<SetHolidayFileResponseMessage>();
        }

        public GetHolidayFileResponseMessage GetHolidayFile(GetHolidayFileRequestMessage Request, AMTSSession theSession)
        {
            GetHolidayFileResponseMessage response = Answer<GetHolidayFileResponseMessage>();
            response.HolidayFile = m_HolidayFile;
            return response;
        }

        #endregion

        #region Operations Answered Empty

        public GetFolderStructureResponseMessage GetFolderStructure(GetFolderStructureRequestMessage Request, AMTSSession theSession) { return Answer<GetFolderStructureResponseMessage>(); }
        public TaskResponseMessage AddTask(TaskRequestMessage Request, AMTSSession theSession) { return Answer<TaskResponseMessage>(); }
        public TaskResponseMessage ModifyTask(TaskRequestMessage Request, AMTSSession theSession) { return Answer<TaskResponseMessage>(); }
        public TaskResponseMessage GetTask(TaskRequestMessage Request, AMTSSession theSession) { return Answer<TaskResponseMessage>(); }
        public DeleteTasksResponseMessage DeleteTasks(DeleteTasksRequestMessage Request, AMTSSession theSession) { return Answer<DeleteTasksResponseMessage>(); }
        public SetEnabledStateOfTasksResponseMessage SetEnabledStateOfTasks(SetEnabledStateOfTasksRequestMessage Request, AMTSSession theSession) { return Answer<SetEnabledStateOfTasksResponseMessage>(); }
        public SetEncryptedStateOfTaskResponseMessage SetEncryptedStateOfTask(SetEncryptedStateOfTaskRequestMessage Request, AMTSSession theSession) { return Answer<SetEncryptedStateOfTaskResponseMessage>(); }
        public ValidateTaskPasswordResponseMessage ValidateTaskPassword(ValidateTaskPasswordRequestMessage Request, AMTSSession theSession) { return Answer<ValidateTaskPasswordResponseMessage>(); }
        public FolderResponseMessage AddFolder(FolderRequestMessage Request, AMTSSession theSession) { return Answer<FolderResponseMessage>(); }
        public FolderResponseMessage ModifyFolder(FolderRequestMessage Request, AMTSSession theSession) { return Answer<FolderResponseMessage>(); }
        public FolderResponseMessage GetFolder(FolderRequestMessage Request, AMTSSession theSession) { return Answer<FolderResponseMessage>(); }
        public DeleteFoldersResponseMessage DeleteFolders(DeleteFoldersRequestMessage Request, AMTSSession theSession) { return Answer<DeleteFoldersResponseMessage>(); }
        public SetSystemTriggeringStateResponseMessage SetSystemTriggeringState(SetSystemTriggeringStateRequestMessage Request, AMTSSession theSession) { return Answer<SetSystemTriggeringStateResponseMessage>(); }
        public GetTriggerDescriptionsForTaskResponseMessage GetTriggerDescriptionsForTask(GetTriggerDescriptionsForTaskRequestMessage Request, AMTSSession theSession) { return Answer<GetTriggerDescriptionsForTaskResponseMessage>(); }
        public GetTriggerDescriptionResponseMessage GetTriggerDescription(GetTriggerDescriptionRequestMessage Request, AMTSSession theSession) { return Answer<GetTriggerDescriptionResponseMessage>(); }
        public GetTaskServiceInformationResponseMessage GetTaskServiceInformation(GetTaskServiceInformationRequestMessage Request, AMTSSession theSession) { return Answer<GetTaskServiceInformationResponseMessage>(); }
        public GetTriggersForTaskServiceResponseMessage GetTriggersForTaskService(GetTriggersForTaskServiceRequestMessage Request, AMTSSession theSession) { return Answer<GetTriggersForTaskServiceResponseMessage>(); }
        public GetFolderContentsResponseMessage GetFolderContents(GetFolderContentsRequestMessage Request, AMTSSession theSession) { return Answer<GetFolderContentsResponseMessage>(); }
        public GetEventsResponseMessage GetEvents(GetEventsRequestMessage Request, AMTSSession theSession) { return Answer<GetEventsResponseMessage>(); }
        public ExportTasksResponseMessage ExportTasks(ExportTasksRequestMessage Request, AMTSSession theSession) { return Answer<ExportTasksResponseMessage>(); }
        public ImportTasksResponseMessage ImportTasks(ImportTasksRequestMessage Request, AMTSSession theSession) { return Answer<ImportTasksResponseMessage>(); }
        public GetFolderPropertiesResponseMessage GetFolderProperties(GetFolderPropertiesRequestMessage Request, AMTSSession theSession) { return Answer<GetFolderPropertiesResponseMessage>(); }
        public BackupResponseMessage Backup(BackupRequestMessage Request, AMTSSession theSession) { return Answer<BackupResponseMessage>(); }
        public RestoreResponseMessage Restore(RestoreRequestMessage Request, AMTSSession theSession) { return Answer<RestoreResponseMessage>(); }
        public CancelBackupRestoreResponseMessage CancelBackupRestore(CancelBackupRestoreRequestMessage Request, AMTSSession theSession) { return Answer<CancelBackupRestoreResponseMessage>(); }
        public GetMessagesResponseMessage GetMessages(GetMessagesRequestMessage Request, AMTSSession theSession) { return Answer<GetMessagesResponseMessage>(); }
        public StopAllRunningTasksResponseMessage StopAllRunningTasks(StopAllRunningTasksRequestMessage Request, AMTSSession theSession) { return Answer<StopAllRunningTasksResponseMessage>(); }
        public DequeueAllTasksResponseMessage DequeueAllTasks(DequeueAllTasksRequestMessage Request, AMTSSession theSession) { return Answer<DequeueAllTasksResponseMessage>(); }
        public DequeueAndRunTasksResponseMessage DequeueAndRunTasks(DequeueAndRunTasksRequestMessage Request, AMTSSession theSession) { return Answer<DequeueAndRunTasksResponseMessage>(); }
        public DequeueAndRunAllTasksResponseMessage DequeueAndRunAllTasks(DequeueAndRunAllTasksRequestMessage Request, AMTSSession theSession) { return Answer<DequeueAndRunAllTasksResponseMessage>(); }
        public GetTaskStepsResponseMessage GetTaskSteps(GetTaskStepsRequestMessage Request, AMTSSession theSession) { return Answer<GetTaskStepsResponseMessage>(); }
        public SetTaskStepsResponseMessage SetTaskSteps(SetTaskStepsRequestMessage Request, AMTSSession theSession) { return Answer<SetTaskStepsResponseMessage>(); }
        public CopyTasksResponseMessage CopyTasks(CopyTasksRequestMessage Request, AMTSSession theSession) { return Answer<CopyTasksResponseMessage>(); }
        public MoveTasksResponseMessage MoveTasks(MoveTasksRequestMessage Request, AMTSSession theSession) { return Answer<MoveTasksResponseMessage>(); }
        public GetScheduledRunDatesResponseMessage GetScheduledRunDates(GetScheduledRunDatesRequestMessage Request, AMTSSession theSession) { return Answer<GetScheduledRunDatesResponseMessage>(); }
        public GetTaskAndFolderNamesResponseMessage GetTaskAndFolderNames(GetTaskAndFolderNamesRequestMessage Request, AMTSSession theSession) { return Answer<GetTaskAndFolderNamesResponseMessage>(); }
        public GetTaskErrorRecordsResponseMessage GetTaskErrorRecords(GetTaskErrorRecordsRequestMessage Request, AMTSSession theSession) { return Answer<GetTaskErrorRecordsResponseMessage>(); }
        public LicenseResponseMessage License(LicenseRequestMessage Request, AMTSSession theSession) { return Answer<LicenseResponseMessage>(); }
        public ApplyLicenseKeyResponseMessage ApplyLicenseKey(ApplyLicenseKeyRequestMessage Request, AMTSSession theSession) { return Answer<ApplyLicenseKeyResponseMessage>(); }
        public GetLicenseKeyInfoResponseMessage GetLicenseKeyInfo(GetLicenseKeyInfoRequestMessage Request, AMTSSession theSession) { return Answer<GetLicenseKeyInfoResponseMessage>(); }

        #endregion

        #region Private Methods

        private static T Answer<T>() where T : ResponseMessage, new()
        {
            return new T { ResponseResult = true };
        }

        /// <summary>
        ///		Starts the first queued instance when none runs; call it holding the lock
        /// </summary>
        private void StartNext()
        {
            if (m_Running != null || m_Queued.Count == 0)
                return;

            Instance instance = m_Queued[0];
            m_Queued.RemoveAt(0);
            m_Running = instance;
            instance.Task.IsQueued = false;
            m_Events.Add(new TaskServiceTaskHistoryEventConstruct { InstanceID = instance.Task.InstanceID });
            instance.Timer = new Timer(state =>
            {
                lock (m_Lock)
                {
                    if (m_Running == instance)
                        End(instance, TaskResult.Success);
                }
            }, null, m_RunDuration, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        ///		Ends the listed running (or queued) instances as stopped
        /// </summary>
        private TaskServiceOperationResult_t StopEach(ArrayList instanceIDs, bool queued, out string errorText)
        {
            TaskServiceOperationResult_t result = TaskServiceOperationResult_t.Success;
            errorText = string.Empty;
            lock (m_Lock)
            {
                foreach (string instanceID in instanceIDs)
                {
                    Instance instance = queued
                        ? m_Queued.Find(candidate => candidate.Task.InstanceID == instanceID)
                        : (m_Running != null && m_Running.Task.InstanceID == instanceID ? m_Running : null);
                    if (instance != null)
                    {
                        End(instance, TaskResult.Stopped);
                    }
                    else
                    {
                        result = TaskServiceOperationResult_t.Failure;
                        errorText = string.Format("Instance {0} is not {1}.", instanceID, queued ? "queued" : "running");
                    }
                }
            }
            return result;
        }

        /// <summary>
        ///		Moves the instance to the completed ones; call it holding the lock
        /// </summary>
        private void End(Instance instance, TaskResult status)
        {
            if (instance.Timer != null)
                instance.Timer.Dispose();
            if (m_Running == instance)
                m_Running = null;
            else
                m_Queued.Remove(instance);

            JArray variables = new JArray();
            if (instance.Variables != null)
                foreach (VariableConstruct variable in instance.Variables)
                    variables.Add(new JObject(new JProperty(Unquote(variable.Name), Unquote(variable.InitalValue))));

            m_Completed.Add(new CompletedTaskConstruct
            {
                InstanceID = instance.Task.InstanceID,
                TaskStatus = (int)status,
                Variables = variables.ToString(Formatting.None)
            });
            m_Events.Add(new TaskServiceTaskHistoryEventConstruct { InstanceID = instance.Task.InstanceID });

            if (!string.IsNullOrEmpty(instance.LogPath))
                WriteRunLog(instance, status);

            StartNext();
        }

        private void WriteRunLog(Instance instance, TaskResult status)
        {
            string logPath = instance.LogPath.Replace("$INSTANCE_ID$", instance.Task.InstanceID);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                string line = string.Format("{0:s},{1},{2},{3},{4}", DateTime.Now, instance.Task.InstanceID, instance.Task.TaskName, instance.Account, status);
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
            catch (Exception err)
            {
                ExceptionManager.HandleException(m_EventLogSource, err);
            }
        }

        private static string Unquote(string text)
        {
            if (text != null && text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
                text = text.Substring(1, text.Length - 2);
            if (text == "**empty_symb**")
                return string.Empty;
            return text?.Replace("**q_symb**", ";").Replace("**e_symb**", "=").Replace("**b_symb**", "\\").Replace("**qu_symb**", "\"");
        }

        #endregion
    }
}
