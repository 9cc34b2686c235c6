using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Threading;

using BelveNex.Constructs.v11;
using BelveNex.Constructs.v11.Licensing;
using BelveNex.Messages.WCF.AMTS;

using BelveNex.Licensing;
using BelveNex.Utilities.v11;

namespace BelveNex.Communications.Server.AMTS
{
    /// <summary>
    /// With a single instance and multiple concurrency, one object serves every client call in
    /// parallel, so m_Sessions is per-client state shared across threads; the COM attributes also
    /// expose the class to COM callers through a dual interface.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true), System.Runtime.InteropServices.Guid("D72918DE-B7EB-4A70-816E-F628FDA63EAD")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual),
    ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)
    ]
    public class AMTSWCFServer : AMTSWCFServiceBase, IAMTSTCPServiceContract, IAMTSHTTPServiceContract
    {
        #region Fields
        /// <summary>
        /// Backing field for ServerImplementor; it starts null and every operation except
        /// GetTrialLicenseKey dereferences it, so a call arriving before assignment fails with a
        /// NullReferenceException.
        /// </summary>
        private IAMTS m_ServerImplementor = null;
        /// <summary>
        /// Settable by any caller but readable only within the assembly, so the implementor is
        /// injected from outside while only this class and its assembly peers call through it.
        /// </summary>
        public IAMTS ServerImplementor
        {
            internal get { return m_ServerImplementor; }
            set { m_ServerImplementor = value; }
        }
        /// <summary>
        /// Open sessions keyed by SessionID, which is the same string handed to clients as their
        /// token; within this class entries are added only by a successful Authenticate and removed
        /// only by RemoveSessions, which clears them all.
        /// </summary>
        protected ConcurrentDictionary<string, AMTSSession> m_Sessions = null;
        /// <summary>
        /// Source name passed to ExceptionManager when the trial key request in GetTrialLicenseKey
        /// throws.
        /// </summary>
        private string m_EventLogSource = "Belvenex 2022";
        #endregion

        #region Public Methods
        /// <summary>
        /// Creates the empty session table; the implementor is not set here and must be assigned
        /// through ServerImplementor afterwards.
        /// </summary>
        public AMTSWCFServer()
        {
            m_Sessions = new ConcurrentDictionary<string, AMTSSession>();
        }

        /// <summary>
        /// Returns the session stored under the given ID, or null when no such ID has been
        /// authenticated; a null SessionID makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public AMTSSession GetSessionFromSessionID(string SessionID)
        {
            AMTSSession session = null;

            if (m_Sessions.ContainsKey(SessionID))
                session = m_Sessions[SessionID];

            return session;
        }

        /// <summary>
        /// Drops every session at once; afterwards each token-checked operation returns null for
        /// any previously issued token until the client authenticates again.
        /// </summary>
        public void RemoveSessions()
        {
            m_Sessions.Clear();
        }
        #endregion

        /// <summary>
        /// The session is created before the credentials are judged so the implementor receives it
        /// with ClientIP already filled in, and it is kept only if the result is Accepted. A
        /// missing or non-accepted result yields a response with an empty token and queues the
        /// caller's channel for closing.
        /// </summary>
        public AuthenticationResponseMessage Authenticate(AuthenticationRequestMessage Request)
        {
            AMTSSession session = new AMTSSession();

            // Address detection is best effort: a missing OperationContext, an absent endpoint
            // property (which leaves endpoint null) or a DNS failure is swallowed, and
            // authentication proceeds with whatever ClientIP was set before the failure.
            try
            {
                OperationContext context = OperationContext.Current;
                System.ServiceModel.Channels.MessageProperties prop = context.IncomingMessageProperties;
                System.ServiceModel.Channels.RemoteEndpointMessageProperty endpoint = prop[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name] as System.ServiceModel.Channels.RemoteEndpointMessageProperty;

                // Set the request address in the session.
                session.ClientIP = endpoint.Address;

                // Set the client address in the session to 127.0.0.1
                // if it is this machine
                string hostName = Dns.GetHostName();
                IPAddress[] serverAddresses = Dns.GetHostAddresses(hostName);
                for (int x = 0; x < serverAddresses.Length; x++)
                {
                    string addrStr = serverAddresses[x].ToString();
                    if (addrStr == session.ClientIP)
                        session.ClientIP = "127.0.0.1";
                }
            }
            catch (Exception)
            {
            }

            // The password arrives encrypted and is decrypted in place on the request object
            // before the implementor sees it; this runs outside the try block, so a decryption
            // failure propagates to WCF and no session is stored.
            Request.Password = StringManager.DecryptWithMostAdvanced(Request.Password);

            AuthenticationResponseMessage response = null;

            // The implementor alone decides the outcome and may return null, which the else branch
            // below treats as a rejection.
            response = m_ServerImplementor.Authenticate(Request, session);

            // The token returned to the client is the session's own ID, so later requests find
            // this session directly by Request.Token; TryAdd leaves any existing entry in place if
            // the ID is already present.
            if (response != null && response.ResultCode == AuthenticationResultCodes_t.Accepted)
            {
                // Store the session; it is needed on subsequent calls
                response.Token = session.SessionID;
                m_Sessions.TryAdd(session.SessionID, session);
            }
            else
            {
                // No answer from the task service is a rejection
                if (response == null)
                {
                    // A fresh response is built so that a Rejected code with an empty token goes
                    // back to the client instead of null.
                    response = new AuthenticationResponseMessage();
                    response.ResultCode = AuthenticationResultCodes_t.Rejected;
                }

                // Clear the token (it is required)
                response.Token = string.Empty;

                // The channel is read here, on the request thread, because
                // OperationContext.Current belongs to the executing call and is not available on
                // the thread-pool thread that runs CloseChannel; queuing keeps this method from
                // waiting on CloseChannel before returning.
                object[] args = new object[1];
                args[0] = OperationContext.Current.Channel;
                // Close the channel to remove the pending connection.
                ThreadPool.QueueUserWorkItem(CloseChannel, args);
            } // else

            // Accepted responses carry the session ID as token; every other outcome carries an
            // empty token.
            return response;
        }

        #region IAMTSTransferContract implementation
         
        /// <summary>
        /// Forwards to the implementor for the authenticated session. Like the other token-checked
        /// operations, it returns null instead of a fault for an unknown token, while a null
        /// Request or null Token throws before the lookup completes.
        /// </summary>
        public GetFolderStructureResponseMessage GetFolderStructure(GetFolderStructureRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            // The key check keeps the indexer below from throwing KeyNotFoundException for tokens
            // that were never issued or were cleared by RemoveSessions.
            if (! m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            // Sessions added by Authenticate are never null, so this check only guards against a
            // null value placed under the key by other code with access to the protected
            // dictionary.
            if (session == null)
                return null;

            GetFolderStructureResponseMessage response = null;

            response = m_ServerImplementor.GetFolderStructure(Request, session);

            return response;
        }
        
        /// <summary>
        /// Passes the task request and its session to the implementor unchanged; a null reply from
        /// the implementor is returned as is.
        /// </summary>
        public TaskResponseMessage AddTask(TaskRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            TaskResponseMessage response = null;

            response = m_ServerImplementor.AddTask(Request, session);

            return response;
        }
        
        /// <summary>
        /// Same lookup as AddTask; how the task is changed is decided entirely by the implementor.
        /// </summary>
        public TaskResponseMessage ModifyTask(TaskRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            TaskResponseMessage response = null;

            response = m_ServerImplementor.ModifyTask(Request, session);

            return response;
        }        

        /// <summary>
        /// Returns the implementor's reply unchanged once the token resolves to a session.
        /// </summary>
        public TaskResponseMessage GetTask(TaskRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            TaskResponseMessage response = null;

            response = m_ServerImplementor.GetTask(Request, session);

            return response;
        }

        /// <summary>
        /// Deletion is performed by the implementor; this layer only resolves the caller's session.
        /// </summary>
        public DeleteTasksResponseMessage DeleteTasks(DeleteTasksRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            DeleteTasksResponseMessage response = null;

            response = m_ServerImplementor.DeleteTasks(Request, session);

            return response;
        }
        
        /// <summary>
        /// Enabled-state changes go straight to the implementor under the caller's session.
        /// </summary>
        public SetEnabledStateOfTasksResponseMessage SetEnabledStateOfTasks(SetEnabledStateOfTasksRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            SetEnabledStateOfTasksResponseMessage response = null;

            response = m_ServerImplementor.SetEnabledStateOfTasks(Request, session);

            return response;
        }
        
        /// <summary>
        /// Forwards the encryption-state request without altering any task data at this layer.
        /// </summary>
        public SetEncryptedStateOfTaskResponseMessage SetEncryptedStateOfTask(SetEncryptedStateOfTaskRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            SetEncryptedStateOfTaskResponseMessage response = null;

            response = m_ServerImplementor.SetEncryptedStateOfTask(Request, session);

            return response;
        }

        /// <summary>
        /// The request is passed as received, unlike Authenticate, which decrypts its password
        /// before forwarding.
        /// </summary>
        public ValidateTaskPasswordResponseMessage ValidateTaskPassword(ValidateTaskPasswordRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            ValidateTaskPasswordResponseMessage response = null;

            response = m_ServerImplementor.ValidateTaskPassword(Request, session);

            return response;
        }
        
        /// <summary>
        /// Folder creation follows the same lookup-then-forward pattern as the task operations.
        /// </summary>
        public FolderResponseMessage AddFolder(FolderRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            FolderResponseMessage response = null;

            response = m_ServerImplementor.AddFolder(Request, session);

            return response;
        } 
        
        /// <summary>
        /// Folder changes are forwarded unchanged under the caller's session.
        /// </summary>
        public FolderResponseMessage ModifyFolder(FolderRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            FolderResponseMessage response = null;

            response = m_ServerImplementor.ModifyFolder(Request, session);

            return response;
        }

        /// <summary>
        /// Returns the implementor's folder reply as is for a valid token.
        /// </summary>
        public FolderResponseMessage GetFolder(FolderRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            FolderResponseMessage response = null;

            response = m_ServerImplementor.GetFolder(Request, session);

            return response;
        }

        /// <summary>
        /// Folder deletion is left to the implementor once the session resolves.
        /// </summary>
        public DeleteFoldersResponseMessage DeleteFolders(DeleteFoldersRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            DeleteFoldersResponseMessage response = null;

            response = m_ServerImplementor.DeleteFolders(Request, session);

            return response;
        } 
        
        /// <summary>
        /// The triggering state change is forwarded for the resolved session without further checks
        /// here.
        /// </summary>
        public SetSystemTriggeringStateResponseMessage SetSystemTriggeringState(SetSystemTriggeringStateRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            SetSystemTriggeringStateResponseMessage response = null;

            response = m_ServerImplementor.SetSystemTriggeringState(Request, session);

            return response;
        }
        #endregion                        

        #region IAMTSServiceContract implementation

        /// <summary>
        /// The preferences are secured with SecureAgentPropertiesContruct(…, true) before the
        /// implementor receives them; GetTaskServicePreferences reverses this by passing false on
        /// the way out.
        /// </summary>
        public SetTaskServicePreferencesResponseMessage SetTaskServicePreferences(SetTaskServicePreferencesRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            if (Request != null)
            {
                // NB: this will encrypt the preferences, so they remain encrypted
                // when stored later down the line...
                TransportHelper.SecureAgentPropertiesContruct(Request.Preferences, true);
            }

            SetTaskServicePreferencesResponseMessage response = null;

            response = m_ServerImplementor.SetTaskServicePreferences(Request, session);

            return response;
        }        

        /// <summary>
        /// Uses the usual token rule; only the reply is post-processed, and a null reply from the
        /// implementor skips that step and is returned as null.
        /// </summary>
        public GetTaskServicePreferencesResponseMessage GetTaskServicePreferences(GetTaskServicePreferencesRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetTaskServicePreferencesResponseMessage response = null;

            response = m_ServerImplementor.GetTaskServicePreferences(Request, session);

            if (response != null)
            {
                // NB: this will decrypt the preferences, so they remain unencrypted
                // when framed out to the client agent
                TransportHelper.SecureAgentPropertiesContruct(response.Preferences, false);
            }

            return response;
        }

        /// <summary>
        /// Trigger descriptions for a task come straight from the implementor.
        /// </summary>
        public GetTriggerDescriptionsForTaskResponseMessage GetTriggerDescriptionsForTask(GetTriggerDescriptionsForTaskRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetTriggerDescriptionsForTaskResponseMessage response = null;

            response = m_ServerImplementor.GetTriggerDescriptionsForTask(Request, session);

            return response;
        }

        /// <summary>
        /// Forwards the single trigger description request unchanged.
        /// </summary>
        public GetTriggerDescriptionResponseMessage GetTriggerDescription(GetTriggerDescriptionRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetTriggerDescriptionResponseMessage response = null;

            response = m_ServerImplementor.GetTriggerDescription(Request, session);

            return response;
        }

        /// <summary>
        /// Service information is produced by the implementor and returned as is.
        /// </summary>
        public GetTaskServiceInformationResponseMessage GetTaskServiceInformation(GetTaskServiceInformationRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetTaskServiceInformationResponseMessage response = null;

            response = m_ServerImplementor.GetTaskServiceInformation(Request, session);

            return response;
        }

        /// <summary>
        /// Returns the implementor's list of triggers without filtering here.
        /// </summary>
        public GetTriggersForTaskServiceResponseMessage GetTriggersForTaskService(GetTriggersForTaskServiceRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetTriggersForTaskServiceResponseMessage response = null;

            response = m_ServerImplementor.GetTriggersForTaskService(Request, session);

            return response;
        }
        #endregion

        #region IAMTSExtendedServiceContract implementation
        /// <summary>
        /// Folder contents come from the implementor for the resolved session.
        /// </summary>
        public GetFolderContentsResponseMessage GetFolderContents(GetFolderContentsRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetFolderContentsResponseMessage response = null;

            response = m_ServerImplementor.GetFolderContents(Request, session);

            return response;
        }

        /// <summary>
        /// Starting the task is delegated entirely to the implementor.
        /// </summary>
        public RunTaskResponseMessage RunTask(RunTaskRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            RunTaskResponseMessage response = null;

            response = m_ServerImplementor.RunTask(Request, session);

            return response;
        }

        /// <summary>
        /// Events are returned unfiltered, unlike GetTaskHistoryEvents below.
        /// </summary>
        public GetEventsResponseMessage GetEvents(GetEventsRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetEventsResponseMessage response = null;

            response = m_ServerImplementor.GetEvents(Request, session);

            return response;
        }
                        
        /// <summary>
        /// Asks the implementor for task history and, when an InstanceID is supplied, narrows the
        /// result to that instance here rather than in the implementor.
        /// </summary>
        public GetTaskHistoryEventsResponseMessage GetTaskHistoryEvents(GetTaskHistoryEventsRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetTaskHistoryEventsResponseMessage response = null;

            response = m_ServerImplementor.GetTaskHistoryEvents(Request, session);

            // Filter return data if requested
            if (!string.IsNullOrWhiteSpace(Request.InstanceID))
            {
                // Matches are copied in their original order into a new ArrayList that replaces
                // response.Events; for example, events with instance IDs A, B, A and a requested
                // ID of A leave two events. A null, empty or whitespace InstanceID skips filtering
                // and every event is returned.
                ArrayList events = new ArrayList();
                // The foreach casts each element to TaskServiceTaskHistoryEventConstruct, so an
                // element of another type throws InvalidCastException here.
                foreach (TaskServiceTaskHistoryEventConstruct evt in response.Events)
                {
                    if (evt.InstanceID == Request.InstanceID)
                    {
                        events.Add(evt);
                    }
                }
                response.Events = events;
            }

            return response;
        }        

        /// <summary>
        /// Export is forwarded as is; the reply is whatever the implementor builds.
        /// </summary>
        public ExportTasksResponseMessage ExportTasks(ExportTasksRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            ExportTasksResponseMessage response = m_ServerImplementor.ExportTasks(Request, session);

            return response;
        }

        /// <summary>
        /// Import is forwarded as is under the caller's session.
        /// </summary>
        public ImportTasksResponseMessage ImportTasks(ImportTasksRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            ImportTasksResponseMessage response = m_ServerImplementor.ImportTasks(Request, session);

            return response;
        }

        /// <summary>
        /// Statistics come straight from the implementor for a valid token.
        /// </summary>
        public GetTaskProcessingStatisticsResponseMessage GetTaskProcessingStatistics(GetTaskProcessingStatisticsRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetTaskProcessingStatisticsResponseMessage response = m_ServerImplementor.GetTaskProcessingStatistics(Request, session);

            return response;
        }

        /// <summary>
        /// Folder properties are returned unchanged from the implementor.
        /// </summary>
        public GetFolderPropertiesResponseMessage GetFolderProperties(GetFolderPropertiesRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetFolderPropertiesResponseMessage response = null;

            response = m_ServerImplementor.GetFolderProperties(Request, session);

            return response;
        }
        
        /// <summary>
        /// The backup is handled by the implementor; this layer only resolves the session.
        /// </summary>
        public BackupResponseMessage Backup(BackupRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            BackupResponseMessage response = null;

            response = m_ServerImplementor.Backup(Request, session);

            return response;
        }
        
        /// <summary>
        /// The restore request is forwarded unchanged to the implementor.
        /// </summary>
        public RestoreResponseMessage Restore(RestoreRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            RestoreResponseMessage response = null;

            response = m_ServerImplementor.Restore(Request, session);

            return response;            
        }

        /// <summary>
        /// Cancellation of a backup or restore is delegated to the implementor.
        /// </summary>
        public CancelBackupRestoreResponseMessage CancelBackupRestore(CancelBackupRestoreRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            CancelBackupRestoreResponseMessage response = null;

            response = m_ServerImplementor.CancelBackupRestore(Request, session);

            return response;            
        }
        
        /// <summary>
        /// Messages are fetched by the implementor and returned without changes.
        /// </summary>
        public GetMessagesResponseMessage GetMessages(GetMessagesRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetMessagesResponseMessage response = null;

            response = m_ServerImplementor.GetMessages(Request, session);

            return response;
        }
        
        /// <summary>
        /// Stopping every running task is left to the implementor.
        /// </summary>
        public StopAllRunningTasksResponseMessage StopAllRunningTasks(StopAllRunningTasksRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            StopAllRunningTasksResponseMessage response = null;

            response = m_ServerImplementor.StopAllRunningTasks(Request, session);

            return response;
        }

        /// <summary>
        /// Forwards the selected tasks to be stopped under the caller's session.
        /// </summary>
        public StopRunningTasksResponseMessage StopRunningTasks(StopRunningTasksRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            StopRunningTasksResponseMessage response = null;

            response = m_ServerImplementor.StopRunningTasks(Request, session);

            return response;
        }

        /// <summary>
        /// Clearing the whole queue is delegated to the implementor.
        /// </summary>
        public DequeueAllTasksResponseMessage DequeueAllTasks(DequeueAllTasksRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            DequeueAllTasksResponseMessage response = null;

            response = m_ServerImplementor.DequeueAllTasks(Request, session);

            return response;
        }

        /// <summary>
        /// Dequeues only the tasks named in the request, via the implementor.
        /// </summary>
        public DequeueTasksResponseMessage DequeueTasks(DequeueTasksRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            DequeueTasksResponseMessage response = null;

            response = m_ServerImplementor.DequeueTasks(Request, session);

            return response;
        }

        /// <summary>
        /// The dequeue-and-run request is forwarded unchanged.
        /// </summary>
        public DequeueAndRunTasksResponseMessage DequeueAndRunTasks(DequeueAndRunTasksRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            DequeueAndRunTasksResponseMessage response = null;

            response = m_ServerImplementor.DequeueAndRunTasks(Request, session);

            return response;
        }

        /// <summary>
        /// Dequeue-and-run for all tasks is performed by the implementor.
        /// </summary>
        public DequeueAndRunAllTasksResponseMessage DequeueAndRunAllTasks(DequeueAndRunAllTasksRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            DequeueAndRunAllTasksResponseMessage response = null;

            response = m_ServerImplementor.DequeueAndRunAllTasks(Request, session);

            return response;            
        }

        /// <summary>
        /// Task steps are read by the implementor for the resolved session.
        /// </summary>
        public GetTaskStepsResponseMessage GetTaskSteps(GetTaskStepsRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetTaskStepsResponseMessage response = null;

            response = m_ServerImplementor.GetTaskSteps(Request, session);

            return response;
        }

        /// <summary>
        /// New task steps are passed to the implementor as received.
        /// </summary>
        public SetTaskStepsResponseMessage SetTaskSteps(SetTaskStepsRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            SetTaskStepsResponseMessage response = null;

            response = m_ServerImplementor.SetTaskSteps(Request, session);

            return response;            
        }

        /// <summary>
        /// Copying is performed entirely by the implementor.
        /// </summary>
        public CopyTasksResponseMessage CopyTasks(CopyTasksRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            CopyTasksResponseMessage response = null;

            response = m_ServerImplementor.CopyTasks(Request, session);

            return response;            
        }

        /// <summary>
        /// Moving is performed entirely by the implementor.
        /// </summary>
        public MoveTasksResponseMessage MoveTasks(MoveTasksRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            MoveTasksResponseMessage response = null;

            response = m_ServerImplementor.MoveTasks(Request, session);

            return response;
        }

        /// <summary>
        /// Scheduled run dates are computed by the implementor and returned as is.
        /// </summary>
        public GetScheduledRunDatesResponseMessage GetScheduledRunDates(GetScheduledRunDatesRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetScheduledRunDatesResponseMessage response = null;

            response = m_ServerImplementor.GetScheduledRunDates(Request, session);

            return response;
        }

        /// <summary>
        /// Task and folder names come straight from the implementor.
        /// </summary>
        public GetTaskAndFolderNamesResponseMessage GetTaskAndFolderNames(GetTaskAndFolderNamesRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetTaskAndFolderNamesResponseMessage response = null;

            response = m_ServerImplementor.GetTaskAndFolderNames(Request, session);

            return response;
        }

        /// <summary>
        /// Error records are returned unchanged from the implementor.
        /// </summary>
        public GetTaskErrorRecordsResponseMessage GetTaskErrorRecords(GetTaskErrorRecordsRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetTaskErrorRecordsResponseMessage response = null;

            response = m_ServerImplementor.GetTaskErrorRecords(Request, session);

            return response;
        }
        #endregion

        #region IAMTSLicensingServiceContract Implementation

        /// <summary>
        /// Unlike the product-integration licensing calls further down, this one requires a known
        /// token.
        /// </summary>
        public LicenseResponseMessage License(LicenseRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            LicenseResponseMessage response = null;

            response = m_ServerImplementor.License(Request, session);

            return response;
        }
        #endregion

        #region IAMTSMaintenanceServiceContract Implementation
        /// <summary>
        /// Fetches the holiday file text from the implementor and, when it is non-empty, returns it
        /// compressed; SetHolidayFile reverses the same encoding for uploads.
        /// </summary>
        public GetHolidayFileResponseMessage GetHolidayFile(GetHolidayFileRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            GetHolidayFileResponseMessage response = null;

            response = m_ServerImplementor.GetHolidayFile(Request, session);

            // Compress the response contents and transmit that. 
            string preString = "***Compressed***";
            // Null or empty text is returned as is without the marker, so a value lacking the
            // marker is plain text.
            if (! string.IsNullOrEmpty(response.HolidayFile))
            {
                // Convert holiday file to stream
                byte[] buffer = Encoding.Unicode.GetBytes(response.HolidayFile);
                // The text is encoded as UTF-16 (Encoding.Unicode), so SetHolidayFile must decode
                // with the same encoding to recover it.
                MemoryStream holidayFileDataStream = new MemoryStream(buffer);
                // Write compressed data to stream
                MemoryStream compressedStream = new MemoryStream();
                // leaveOpen is true so that closing the DeflateStream flushes its final block
                // without disposing compressedStream, which is still read below.
                DeflateStream compressedHolidayFileDataStream = new DeflateStream(compressedStream, CompressionMode.Compress, true);
                holidayFileDataStream.CopyTo(compressedHolidayFileDataStream);
                // Close must come before ToArray; until the deflater is closed, its last
                // compressed bytes may not yet be written to compressedStream.
                compressedHolidayFileDataStream.Close();

                // Convert to string 
                byte[] outbuffer = compressedStream.ToArray();
                // The result is the 16-character marker followed by base64 of the deflated bytes,
                // which keeps the value a plain string in the message.
                response.HolidayFile = preString + System.Convert.ToBase64String(outbuffer);
            }

            return response;            
        }

        /// <summary>
        /// Accepts a holiday file either as plain text or in the marker-plus-base64-deflate form
        /// that GetHolidayFile produces, restores the plain text and forwards it.
        /// </summary>
        public SetHolidayFileResponseMessage SetHolidayFile(SetHolidayFileRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (!m_Sessions.ContainsKey(token))
                return null;

            session = m_Sessions[token];

            if (session == null)
                return null;

            // Check if the message is compressed and decompress it
            string preString = "***Compressed***";
            // Only the exact marker prefix triggers decompression; any other text, including text
            // that merely contains the marker further in, passes through unchanged.
            if (Request.HolidayFile.StartsWith(preString))
            {
                // Remove strips the 16 marker characters before base64 decoding; invalid base64 or
                // a corrupt deflate stream throws here and nothing reaches the implementor.
                byte[] remainingDataBytes = System.Convert.FromBase64String(Request.HolidayFile.Remove(0, preString.Length));
                MemoryStream remainingDataBytesStream = new MemoryStream(remainingDataBytes);
                MemoryStream uncompressedStream = new MemoryStream();
                DeflateStream decompressedStream = new DeflateStream(remainingDataBytesStream, CompressionMode.Decompress, true);
                decompressedStream.CopyTo(uncompressedStream);
                decompressedStream.Close();

                byte[] outbuffer = uncompressedStream.ToArray();
                // The decompressed bytes are read back as UTF-16, matching the encoding
                // GetHolidayFile compresses.
                Request.HolidayFile = Encoding.Unicode.GetString(outbuffer);
                
            }

            SetHolidayFileResponseMessage response = null;

            response = m_ServerImplementor.SetHolidayFile(Request, session);

            return response;            
        }
        #endregion

        #region IAMTSProductIntegrationServiceContract Implementation
        /// <summary>
        /// Unlike the operations above, an unknown token does not stop the call: the session stays
        /// null and the implementor is still asked to apply the key with that null session.
        /// </summary>
        public ApplyLicenseKeyResponseMessage ApplyLicenseKey(ApplyLicenseKeyRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (m_Sessions.ContainsKey(token))
                session = m_Sessions[token];

            ApplyLicenseKeyResponseMessage response = null;

            response = m_ServerImplementor.ApplyLicenseKey(Request, session);

            return response;
        }

        /// <summary>
        /// Same optional-token rule as ApplyLicenseKey; the implementor receives null when the
        /// token is unknown.
        /// </summary>
        public GetLicenseKeyInfoResponseMessage GetLicenseKeyInfo(GetLicenseKeyInfoRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;

            if (m_Sessions.ContainsKey(token))
                session = m_Sessions[token];

            GetLicenseKeyInfoResponseMessage response = null;

            response = m_ServerImplementor.GetLicenseKeyInfo(Request, session);

            return response;
        }

        /// <summary>
        /// Builds its reply without the implementor: it reads this machine's license key info
        /// through LicensingManagerCOMWrapper and requests a trial key for its HardwareID, with the
        /// token optional as in the other product-integration calls.
        /// </summary>
        public GetTrialLicenseKeyResponseMessage GetTrialLicenseKey(GetTrialLicenseKeyRequestMessage Request)
        {
            AMTSSession session = null;
            string token = Request.Token;
            if (m_Sessions.ContainsKey(token))
                session = m_Sessions[token];

            GetTrialLicenseKeyResponseMessage response = null;            

            response = new GetTrialLicenseKeyResponseMessage();
            LicensingManagerCOMWrapper doomPlugin = new LicensingManagerCOMWrapper();

            LicenseKeyInfo licenseKeyInfo = null;
            // This call is outside the try, so its exceptions reach WCF; a null licenseKeyInfo
            // instead fails inside the try when HardwareID is read, and is logged.
            doomPlugin.GetLicenseKeyInfo(out licenseKeyInfo);

            string trialKey = String.Empty;
            try
            {
                trialKey = doomPlugin.RequestTrialLicenseKey(licenseKeyInfo.HardwareID);
            }
            catch (Exception err)
            {
                // A failed trial request is logged under m_EventLogSource and leaves trialKey
                // empty.
                ExceptionManager.HandleException(m_EventLogSource, err);
            }

            response.Token = Request.Token;
            response.ResponseToMessageID = Request.MessageID;
            // ResponseResult is true on every path that reaches here; a failed request shows only
            // as an empty TrialLicenseKey.
            response.ResponseResult = true;
            response.TrialLicenseKey = trialKey;

            return response;
        }        
        #endregion
    }
}
