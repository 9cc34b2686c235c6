/*
 * Exposes a web service that starts, inspects, lists and stops task instances by turning each
 * incoming call into request messages for the server object passed to the constructor. Every
 * operation except Ping runs through BaseMethod, which fills a text log with the call's details,
 * runs the work delegate against a fresh Response, turns any uncaught exception into a failure
 * result, and writes the log with the elapsed time to the event log. RunTask and PushAndRunTask
 * can block by polling GetInstance every 500 ms until the instance is no longer running or queued.
 * Variables and run-as credentials arrive as brace-wrapped strings that ExtractParameters splits
 * into quoted name-value pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using BelveNex.Communications.Server.AMTS.Desktop.API.Messages;
using Newtonsoft.Json;
using Response = BelveNex.Communications.Server.AMTS.Desktop.API.Messages.Response;
using BelveNex.Messages.WCF.AMTS;
using System.Threading.Tasks;
using BelveNex.Utilities.v11;
using BelveNex.Constructs.v11;
using Newtonsoft.Json.Linq;
using BelveNex.Communications.Server.AMTS.Desktop.API.Authorization;
using System.Security.Cryptography;

namespace BelveNex.Communications.Server.AMTS.Desktop.API
{
    /// <summary>
    /// Apart from ServerImplementor and the event source name, the class keeps no state between
    /// calls, so each call builds its own Response, log buffer and request messages.
    /// </summary>
    public class BelvenexService : IBelvenexService
    {
        #region Constants
        /// <summary>
        /// These strings are written to Response.Result and InstanceInfo.Result. The blocking loops
        /// in RunTask and PushAndRunTask compare polled results against RUNNING and QUEUED, so
        /// GetInstance must produce exactly these values for those loops to end.
        /// </summary>
        protected const string SUCCESS = "success";
        protected const string FAILURE = "failure";
        protected const string ABORTED = "aborted";
        protected const string PRIORITYABORTED = "priorityaborted";
        protected const string RUNNING = "running";
        protected const string QUEUED = "queued";
        protected const string STOPPED = "stopped";
        protected const string AUTHFAILURE = "unauthorized";
        protected const string APIDisabled = "API disabled";
        protected const string  InvalidLicense = "invalid license";
        #endregion

        #region Properties
        /// <summary>
        /// The server object that every operation except Ping delegates to. Each request sent to it
        /// is paired with a new AMTSSession created at the call site.
        /// </summary>
        internal IAMTS ServerImplementor { get; set; }
        /// <summary>
        /// The event source name used both by WriteToLog and by the exception path in BaseMethod.
        /// </summary>
        protected string m_EventLogSourceName = "Belvenex 2022";
        #endregion

        #region Constructors
        /// <summary>
        /// Stores the server object as given, without a null check. If it is null, the failure
        /// shows up only when an operation calls it, and BaseMethod then turns the resulting
        /// exception into a failure response.
        /// </summary>
        public BelvenexService(IAMTS serverImplementor)
        {
            this.ServerImplementor = serverImplementor;
        }
        #endregion

        #region API calls
        /// <summary>
        /// Reports a fixed product name and version string together with the offset of the local
        /// time zone that is in force at the moment of the call.
        /// </summary>
        [Authorize]
        public Response<SystemInfo> GetSystemInfo()
        {
            return BaseMethod<SystemInfo>(
                (log) =>
                {
                    log.AppendLine();
                    log.AppendFormat("{0}\r\n", DateTime.Now);
                    log.AppendLine("GetSystemInfo (/info/get)");
                },
                (theResponse) =>
                {
                    TimeZoneInfo tz = TimeZoneInfo.Local;
                    // Asking the local zone for the offset at DateTime.Now takes daylight saving
                    // into account. A zone one hour ahead of UTC gives the text "01:00:00", and a
                    // zone five hours behind gives "-05:00:00".
                    TimeSpan utcOffset = tz.GetUtcOffset(DateTime.Now);
                    SystemInfo systemInfo = new SystemInfo()
                    {
                        Product = "Belvenex 2022",
                        Version = "22.1.0.64",
                        ServerUTCOffset = utcOffset.ToString()
                    };
                    theResponse.Data = systemInfo;
                    theResponse.Result = SUCCESS;
                    theResponse.Info = string.Format("DateTime: {0}", DateTime.Now);
                }
            );
        }

        /// <summary>
        /// Does not go through BaseMethod and has no Authorize attribute, so it writes nothing to
        /// the event log. The Data text contains the numeric value of HttpStatusCode.OK, which is
        /// 200.
        /// </summary>
        public Response<object> Ping()
        {
            return new Response<object>()
            {
                Data = string.Format("Status code: {0}", (int)HttpStatusCode.OK),
                Result = SUCCESS,
                Info = string.Format("DateTime: {0}", DateTime.Now)
            };
        }

        /// <summary>
        /// Starts an existing managed task by ID, optionally with initial variables and a CSV
        /// execution log. It either returns the new instance ID at once or, when block is true,
        /// waits until the instance finishes and returns its final status and variables.
        /// </summary>
        [Authorize]
        public Response<InstanceInfo> RunTask(string taskId, bool block, string variables, bool log, string logName, string logLocation)
        {
            return BaseMethod<InstanceInfo>(
                (apiLog) =>
                {
                    // BaseMethod runs this delegate before the work delegate and writes the buffer
                    // in its finally block, so the request is recorded even when the work fails.
                    apiLog.AppendLine();
                    apiLog.AppendFormat("{0}\r\n", DateTime.Now);
                    apiLog.AppendLine(string.Format("RunTask (/managedtask/{0}/run?block={1}", taskId, block));
                    if (!string.IsNullOrEmpty(variables))
                    {
                        // The optional parts are appended to the same line with no separator, so
                        // the logged request appears as one run of text.
                        apiLog.Append("?variables=" + variables + ")");
                    }
                    if (log)
                    {
                        apiLog.Append(string.Format("?log={0})", true));
                        if (!string.IsNullOrEmpty(logName))
                        {
                            apiLog.Append("?logName=" + logName + ")");
                        }
                        if (!string.IsNullOrEmpty(logLocation))
                        {
                            apiLog.Append("?logLocation=" + logLocation + ")");
                        }
                    }
                },
                (theResponse) =>
                {
                    InstanceInfo instanceInfo = new InstanceInfo();
                    // At this point the request carries only the task ID. LogPath and Variables
                    // are added below only when the caller supplies them.
                    BelveNex.Messages.WCF.AMTS.RunTaskRequestMessage requestMessage = new BelveNex.Messages.WCF.AMTS.RunTaskRequestMessage()
                    {
                        TaskID = taskId
                    };
                    if (log)
                    {

                        // If the caller gives no location, logs go to a fixed folder under the
                        // machine-wide application data directory.
                        string defaultLogLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelveNex", "Belvenex 2022", "API execution logs");
                        logLocation = string.IsNullOrWhiteSpace(logLocation) ? defaultLogLocation : logLocation;
                        // When a name is given, ".csv" is always appended. For example, logName
                        // "run1" with no location gives the default folder plus "run1.csv". With
                        // no name, the literal placeholder "$INSTANCE_ID$.csv" is passed on
                        // unchanged.
                        logName = string.IsNullOrWhiteSpace(logName) ? "$INSTANCE_ID$.csv" : logName + ".csv";
                        string logPath = Path.Combine(logLocation, logName);
                        requestMessage.LogPath = logPath;
                    }
                    if (!string.IsNullOrEmpty(variables))
                    {
                        // A malformed variables string makes ExtractParameters throw
                        // FormatException. Catching it here returns the exception's message as
                        // Info with a failure result, and the task is never submitted.
                        try
                        {
                            requestMessage.Variables = new ArrayList(ExtractVariables(variables));
                        }
                        catch (Exception e)
                        {
                            theResponse.Result = FAILURE;
                            theResponse.Info = e.Message;
                            return;
                        }
                    }
                    // The run request is sent synchronously. Both Successful and
                    // SuccessfulButLast1KStorageFailed count as a started instance.
                    BelveNex.Messages.WCF.AMTS.RunTaskResponseMessage managedTaskResult = ServerImplementor.RunTask(requestMessage, new AMTSSession());
                    string errorMsg = string.Empty;
                    // Only InvalidTaskID is given a message. Any other outcome that is not a start
                    // is reported as a failure with an empty Info.
                    switch (managedTaskResult.Result)
                    {
                        case TaskRunRequestResult_t.InvalidTaskID:
                            errorMsg = "Invalid Task ID";
                            break;
                    }

                    if (managedTaskResult.Result == TaskRunRequestResult_t.Successful || managedTaskResult.Result == TaskRunRequestResult_t.SuccessfulButLast1KStorageFailed)
                    {
                        if (block == true)
                        {
                            Response<InstanceInfo> instance;
                            string instanceResult;
                            do
                            {
                                // Checks the instance state through GetInstance every half second
                                // until it is neither running nor queued. Each check goes through
                                // BaseMethod again, so each one writes its own event log entry.
                                Thread.Sleep(500);
                                instance = GetInstance(managedTaskResult.InstanceID);
                                instanceResult = instance.Data.Result;
                            }
                            while (instanceResult.Equals(RUNNING) || instanceResult.Equals(QUEUED));

                            // Copies the final status onto the returned InstanceInfo. Only a
                            // successful run keeps its instance ID, and a status outside the five
                            // handled values leaves Result unset.
                            switch (instanceResult)
                            {
                                case SUCCESS:
                                    instanceInfo.Result = SUCCESS;
                                    instanceInfo.InstanceID = managedTaskResult.InstanceID;
                                    break;
                                case FAILURE:
                                    instanceInfo.Result = FAILURE;
                                    break;
                                case STOPPED:
                                    instanceInfo.Result = STOPPED;
                                    break;
                                case ABORTED:
                                    instanceInfo.Result = ABORTED;
                                    break;
                                case PRIORITYABORTED:
                                    instanceInfo.Result = PRIORITYABORTED;
                                    break;
                            }
                            // The variables come from GetInstance, which parses them from the
                            // completed task's JSON. They are returned whatever the final status
                            // is.
                            if (instance.Data.Variables != null)
                            {
                                instanceInfo.Variables = instance.Data.Variables;
                            }
                            // The call itself reports success even when the task failed, stopped
                            // or was aborted; the task's own outcome is carried in Data.Result.
                            theResponse.Result = SUCCESS;
                            theResponse.Data = instanceInfo;
                        }
                        else
                        {
                            // A non-blocking call returns only the instance ID, and the caller
                            // checks progress later through GetInstance.
                            instanceInfo.InstanceID = managedTaskResult.InstanceID;
                            theResponse.Result = SUCCESS;
                            theResponse.Data = instanceInfo;
                        }
                    }
                    else
                    {
                        theResponse.Result = FAILURE;
                        theResponse.Info = errorMsg;
                    }
                }
            );
        }

        /// <summary>
        /// Looks the instance up in one snapshot from GetTaskProcessingStatistics, first among
        /// running tasks and then among completed ones, and maps what it finds to one of the status
        /// strings.
        /// </summary>
        [Authorize]
        public Response<InstanceInfo> GetInstance(string instanceId)
        {
            return BaseMethod<InstanceInfo>(
                (log) =>
                {
                    log.AppendLine();
                    log.AppendFormat("{0}\r\n", DateTime.Now);
                    log.AppendLine("GetInstance (/tasks/instances/" + instanceId + "/get)");
                },
                (theResponse) =>
                {
                    BelveNex.Messages.WCF.AMTS.GetTaskProcessingStatisticsResponseMessage tasksProcessingStats = ServerImplementor.GetTaskProcessingStatistics(new BelveNex.Messages.WCF.AMTS.GetTaskProcessingStatisticsRequestMessage(), new AMTSSession());
                    string result = null;
                    bool found = false;
                    InstanceInfo instanceInfo = new InstanceInfo();
                    // This loop has no break, so if several running entries share the ID, the last
                    // one decides between RUNNING and QUEUED.
                    foreach (RunningTaskConstruct task in tasksProcessingStats.RunningTasks)
                    {
                        if (task.InstanceID.Equals(instanceId))
                        {
                            found = true;
                            result = RUNNING;
                            if (task.IsQueued)
                            {
                                result = QUEUED;
                            }
                            instanceInfo.Result = result;
                            theResponse.Data = instanceInfo;
                        }
                    }
                    // Completed tasks are searched only when the instance was not found running,
                    // so a running entry takes precedence over a completed one.
                    if (string.IsNullOrEmpty(result))
                    {
                        foreach (CompletedTaskConstruct completedTask in tasksProcessingStats.CompletedTasks)
                        {
                            if (completedTask.InstanceID.Equals(instanceId))
                            {
                                found = true;
                                // TaskStatus is an integer, so it is compared with the TaskResult
                                // values cast to int and mapped to the matching API status string.
                                switch (completedTask.TaskStatus)
                                {
                                    case (int)TaskResult.Success:
                                        result = SUCCESS;
                                        break;
                                    case (int)TaskResult.Failure:
                                        result = FAILURE;
                                        break;
                                    case (int)TaskResult.Stopped:
                                        result = STOPPED;
                                        break;
                                    case (int)TaskResult.PriorityAbort:
                                        result = PRIORITYABORTED;
                                        break;
                                    case (int)TaskResult.Aborted:
                                        result = ABORTED;
                                        break;
                                }
                                // Variables are stored as a JSON array string and rebuilt here
                                // into name-value pairs. A JSON parse error is not caught here; it
                                // reaches BaseMethod, which returns a failure.
                                if (!string.IsNullOrEmpty(completedTask.Variables))
                                {
                                    instanceInfo.Variables = new List<VariableInfo>();
                                    foreach (VariableInfo variable in ExtractVariablesFromJsonStr(completedTask.Variables))
                                    {
                                        instanceInfo.Variables.Add(variable);
                                    }
                                }
                                // Only a successful instance reports its ID back in Data, which
                                // matches what RunTask returns after blocking.
                                if (result.Equals(SUCCESS))
                                {
                                    instanceInfo.InstanceID = instanceId;
                                }
                                instanceInfo.Result = result;
                                theResponse.Data = instanceInfo;
                                // Stops at the first completed entry with a matching ID, so any
                                // later duplicates are ignored.
                                break;
                            }
                        }
                    }
                    // The call succeeds whenever the ID was found in either list; the task's own
                    // state is carried in Data.Result.
                    if (!found)
                    {
                        theResponse.Result = FAILURE;
                        theResponse.Info = "Invalid Instance ID";
                    }
                    else
                    {
                        theResponse.Result = SUCCESS;
                    }
                }
            );
        }

        /// <summary>
        /// Runs a task supplied as AML text rather than by ID. The text is written to a new
        /// temporary file whose path becomes TaskPath, the run can use other logon credentials, and
        /// the rest is handled like RunTask, including the blocking poll.
        /// </summary>
        [Authorize]
        public Response<InstanceInfo> PushAndRunTask(string aml, string taskName, bool block, string variables, string runas, bool log, string logName, string logLocation)
        {
            return BaseMethod<InstanceInfo>(
               (apilog) =>
               {
                   apilog.AppendLine();
                   apilog.AppendFormat("{0}\r\n", DateTime.Now);
                   apilog.AppendLine(string.Format("PushAndRunTask (/tasks/run?block={0})", block));
                   if (!string.IsNullOrEmpty(variables))
                   {
                       apilog.Append("?variables=" + variables + ")");
                   }
                   if (!string.IsNullOrEmpty(taskName))
                   {
                       apilog.Append("?taskName=" + taskName + ")");
                   }
                   if (!string.IsNullOrEmpty(runas))
                   {
                       // The run-as value is written to the log as three asterisks, so the
                       // credential text does not reach the event log.
                       apilog.Append("?runas=***)");
                   }
                   if (log)
                   {
                       apilog.Append(string.Format("?log={0})", true));
                       if (!string.IsNullOrEmpty(logName))
                       {
                           apilog.Append("?logName=" + logName + ")");
                       }
                       if (!string.IsNullOrEmpty(logLocation))
                       {
                           apilog.Append("?logLocation=" + logLocation + ")");
                       }
                   }
               },
               (theResponse) =>
               {
                   // Empty AML is rejected before any temporary file is created.
                   if (string.IsNullOrEmpty(aml))
                   {
                       theResponse.Result = FAILURE;
                       theResponse.Info = "AML is not provided.";
                       return;
                   }
                   string errorMsg = null;
                   InstanceInfo instanceInfo = new InstanceInfo();
                   // The file stays in place after the run starts. StopInstance deletes the file
                   // at an instance's TaskPath when it stops that instance.
                   string tempFileLocation = GetTemporaryFileName();
                   // The using block writes and closes the file before its path is handed to the
                   // server.
                   using (FileStream fs = File.Create(tempFileLocation))
                   {
                       // GetBytes returns no byte order mark even though the encoding is built
                       // with one enabled, so the file holds only the encoded text.
                       Byte[] content = new UTF8Encoding(true).GetBytes(aml);
                       fs.Write(content, 0, content.Length);
                   }
                   // The fixed label is used only when taskName is null; an empty but non-null
                   // name is kept as it is.
                   BelveNex.Messages.WCF.AMTS.RunTaskRequestMessage requestMessage = new BelveNex.Messages.WCF.AMTS.RunTaskRequestMessage()
                   {
                       TaskPath = tempFileLocation,
                       TaskName = taskName ?? "Task pushed by API PushAndRunTask"
                    };
                   if (log)
                   {
                       string defaultLogLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelveNex", "Belvenex 2022", "API execution logs");
                       logLocation = string.IsNullOrWhiteSpace(logLocation) ? defaultLogLocation : logLocation;
                       logName = string.IsNullOrWhiteSpace(logName) ? "$INSTANCE_ID$.csv" : logName + ".csv";
                       string logPath = Path.Combine(logLocation, logName);
                       requestMessage.LogPath = logPath;
                   }
                   if (!string.IsNullOrEmpty(runas))
                   {
                       // Credentials use the same brace format as variables, but with escapeQuotes
                       // set so the surrounding quotes are removed. For example,
                       // {"encUser","encPass"} gives one pair. A malformed value throws
                       // FormatException, which is not caught here, so BaseMethod reports a
                       // failure with no Info text.
                       Dictionary<string, string> creds = ExtractParameters(runas, true);
                       if (creds.Any())
                       {
                           // Only the first entry in the dictionary is used; any further pairs are
                           // ignored.
                           KeyValuePair<string, string> cred = creds.ElementAt(0);
                           string username = cred.Key;
                           string password = cred.Value;
                           try
                           {
                               // Both values arrive encrypted and are decrypted in place through
                               // the ref argument. Any exception during decryption ends the call
                               // with the fixed failure message below.
                               StringManager sm = new StringManager();
                               sm.DecryptBelveNexString(username, null, false, ref username);   
                               sm.DecryptBelveNexString(password, null, false, ref password);
                           }
                           catch
                           {
                               theResponse.Result = FAILURE;
                               theResponse.Info = "Can't decrypt username or password with AES256";
                               return;
                           }
                           if (string.IsNullOrEmpty(password))
                           {
                               theResponse.Result = FAILURE;
                               theResponse.Info = "Password is not provided";
                               return;
                           }
                           string domain = string.Empty;
                           if (username.Contains("\\"))
                           {
                               int index = username.IndexOf("\\");
                               domain = username.Substring(0, index);
                               username = username.Substring(index + 1);
                           }
                           requestMessage.LogonUsername = username;
                           requestMessage.LogonPassword = password;
                           requestMessage.LogonDomain = domain;
                       }
                       else
                       {
                           // This is reached when runas is non-empty but only whitespace, because
                           // ExtractParameters then returns no pairs.
                           theResponse.Result = FAILURE;
                           theResponse.Info = "Username or password in wrong format or not provided";
                           return;
                       }
                   }
                   if (!string.IsNullOrEmpty(variables))
                   {
                       try
                       {
                           requestMessage.Variables = new ArrayList(ExtractVariables(variables));
                       }
                       catch (Exception e)
                       {
                           theResponse.Result = FAILURE;
                           theResponse.Info = e.Message;
                           return;
                       }
                   }
                   // The start check and blocking poll below mirror RunTask, with one extra branch
                   // that explains a failed logon.
                   BelveNex.Messages.WCF.AMTS.RunTaskResponseMessage managedTaskResult = ServerImplementor.RunTask(requestMessage, new AMTSSession());
                   if (managedTaskResult.Result == TaskRunRequestResult_t.Successful || managedTaskResult.Result == TaskRunRequestResult_t.SuccessfulButLast1KStorageFailed)
                   {
                       if (block == true)
                       {
                           Response<InstanceInfo> instance;
                           string instanceResult;
                           do
                           {
                               Thread.Sleep(500);
                               instance = GetInstance(managedTaskResult.InstanceID);
                               instanceResult = instance.Data.Result;
                           }
                           while (instanceResult.Equals(RUNNING) || instanceResult.Equals(QUEUED));

                           switch (instanceResult)
                           {
                               case SUCCESS:
                                   instanceInfo.Result = SUCCESS;
                                   instanceInfo.InstanceID = managedTaskResult.InstanceID;
                                   break;
                               case FAILURE:
                                   instanceInfo.Result = FAILURE;
                                   break;
                               case STOPPED:
                                   instanceInfo.Result = STOPPED;
                                   break;
                               case ABORTED:
                                   instanceInfo.Result = ABORTED;
                                   break;
                               case PRIORITYABORTED:
                                   instanceInfo.Result = PRIORITYABORTED;
                                   break;
                           }
                           if (instance.Data.Variables != null)
                           {
                               instanceInfo.Variables = instance.Data.Variables;
                           }
                           theResponse.Result = SUCCESS;
                           theResponse.Data = instanceInfo;
                       }
                       else
                       {
                           instanceInfo.InstanceID = managedTaskResult.InstanceID;
                           theResponse.Result = SUCCESS;
                           theResponse.Data = instanceInfo;
                       }
                   }
                   else if (managedTaskResult.Result == TaskRunRequestResult_t.UnableToRunBecauseLogonFailed)
                   {
                       theResponse.Result = FAILURE;
                       theResponse.Info = "Task could not start because Logon failed. Is the username and password correct?";
                   }
                   else
                   {
                       // errorMsg is never assigned in this method, so any other outcome that is
                       // not a start returns a failure with a null Info.
                       theResponse.Result = FAILURE;
                       theResponse.Info = errorMsg;
                   }
               }
            );
        }

        /// <summary>
        /// Stops a started instance or removes a queued one from the queue, waits until it no
        /// longer appears among running tasks, and deletes the file at the task's path if that file
        /// exists.
        /// </summary>
        [Authorize]
        public Response<InstanceInfo> StopInstance(string instanceId)
        {
            return BaseMethod<InstanceInfo>(
                (log) =>
                {
                    log.AppendLine();
                    log.AppendFormat("{0}\r\n", DateTime.Now);
                    log.AppendLine("StopInstance (/tasks/instances/" + instanceId + "/stop)");
                },
                (theResponse) =>
                {
                    bool found = false;
                    bool isStopped = false;
                    bool isQueued = false;
                    BelveNex.Messages.WCF.AMTS.GetTaskProcessingStatisticsResponseMessage tasksProcessingStats = ServerImplementor.GetTaskProcessingStatistics(new BelveNex.Messages.WCF.AMTS.GetTaskProcessingStatisticsRequestMessage(), new AMTSSession());
                    string tempFile = string.Empty;
                    // An empty or null ID skips the search, so the call ends with the "Invalid
                    // Instance ID" failure.
                    if (!string.IsNullOrEmpty(instanceId))
                    {
                        foreach (RunningTaskConstruct task in tasksProcessingStats.RunningTasks)
                        {
                            if (task.InstanceID.Equals(instanceId))
                            {
                                found = true;
                                tempFile = task.TaskPath;
                                // The task path and queued flag are read from the same snapshot;
                                // they decide below which request is sent and which file is
                                // deleted.
                                isQueued = task.IsQueued;
                            }
                        }
                    }
                    if (!found)
                    {
                        theResponse.Result = FAILURE;
                        theResponse.Info = "Invalid Instance ID";
                    }
                    else
                    {
                        TaskServiceOperationResult_t operationResult;
                        string responseErrorText = string.Empty;
                        // A queued instance is removed through DequeueTasks with the API flag set,
                        // while a started one goes through StopRunningTasks. Both return the same
                        // result type, so the code after this treats them alike.
                        if (isQueued)
                        {
                            DequeueTasksRequestMessage requestMessage = new DequeueTasksRequestMessage();
                            requestMessage.InstanceIDsToDequeue = new ArrayList { instanceId };
                            requestMessage.DequeueFromAPI = true;
                            DequeueTasksResponseMessage result = ServerImplementor.DequeueTasks(requestMessage, new AMTSSession());
                            operationResult = result.Result;
                            responseErrorText = result.ResponseErrorText;
                        }
                        else
                        {
                            StopRunningTasksRequestMessage requestMessage = new StopRunningTasksRequestMessage();
                            requestMessage.InstanceIDsToStop = new ArrayList { instanceId };
                            StopRunningTasksResponseMessage result = ServerImplementor.StopRunningTasks(requestMessage, new AMTSSession());
                            operationResult = result.Result;
                            responseErrorText = result.ResponseErrorText;
                        }
                        if (operationResult == TaskServiceOperationResult_t.Success)
                        {
                            // After a successful request, the running list is read again back to
                            // back until the instance is gone from it. The call therefore returns
                            // only once the server drops the entry.
                            while (!isStopped)
                            {
                                isStopped = true;
                                tasksProcessingStats = ServerImplementor.GetTaskProcessingStatistics(new BelveNex.Messages.WCF.AMTS.GetTaskProcessingStatisticsRequestMessage(), new AMTSSession());
                                foreach (RunningTaskConstruct task in tasksProcessingStats.RunningTasks)
                                {
                                    if (task.InstanceID.Equals(instanceId))
                                        isStopped = false;
                                }

                            }
                        }
                        //Delete temp file if it was pushed via API PushAndRun
                        if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
                        {
                            // The file is deleted after either branch above, including when the
                            // stop request failed.
                            File.Delete(tempFile);
                        }
                        // isStopped is true only when the request succeeded and the wait loop
                        // finished. Otherwise the server's error text is returned as Info.
                        if (isStopped)
                        {
                            theResponse.Result = SUCCESS;
                            theResponse.Data = new InstanceInfo { Result = STOPPED };
                        }
                        else
                        {
                            theResponse.Result = FAILURE;
                            theResponse.Info = responseErrorText;
                        }
                    }
                }    
            );
        }

        /// <summary>
        /// Lists the ID and name of every entry in the running-task list. Entries flagged as queued
        /// are included, since GetInstance shows they sit in that same list.
        /// </summary>
        [Authorize]
        public Response<IEnumerable<InstanceInfo>> GetRunningInstances()
        {
            return BaseMethod<IEnumerable<InstanceInfo>>(
                (log) =>
                {
                    log.AppendLine();
                    log.AppendFormat("{0}\r\n", DateTime.Now);
                    log.AppendLine("GetInstance (/tasks/instances/running/get)");
                },
                (theResponse) =>
                {
                    List<InstanceInfo> result = null;
                    try
                    {
                        BelveNex.Messages.WCF.AMTS.GetTaskProcessingStatisticsResponseMessage tasksProcessingStats = ServerImplementor.GetTaskProcessingStatistics(new BelveNex.Messages.WCF.AMTS.GetTaskProcessingStatisticsRequestMessage(), new AMTSSession());
                        if (tasksProcessingStats != null)
                        {
                            // With no running tasks, Data stays null rather than becoming an empty
                            // list, while Result is still success.
                            if (tasksProcessingStats.RunningTasks.Count > 0)
                            {
                                result = new List<InstanceInfo>();
                                foreach (RunningTaskConstruct task in tasksProcessingStats.RunningTasks)
                                {
                                    InstanceInfo info = new InstanceInfo
                                    {
                                        InstanceID = task.InstanceID,
                                        Name = task.TaskName

                                    };
                                    result.Add(info);
                                }
                            }

                            theResponse.Result = SUCCESS;
                        }
                        else
                        {
                            theResponse.Result = FAILURE;
                        }
                    }
                    catch
                    {
                        // Any exception here is absorbed, so BaseMethod's handler never sees it
                        // and no Error entry is written. The call simply reports failure with null
                        // data.
                        theResponse.Result = FAILURE;
                        result = null;
                    }
                    theResponse.Data = result;
                    // Info is cleared on every path, so a failure from this call carries no
                    // explanation text.
                    theResponse.Info = null;
                }
            );
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Writes the per-call text collected in the buffer as a single Information entry under the
        /// service's event source.
        /// </summary>
        protected void WriteToLog(StringBuilder entry)
        {
            StringManager.GuardedWriteToEventLog(m_EventLogSourceName, entry.ToString(), EventLogEntryType.Information);
        }

        /// <summary>
        /// Runs Logging and then DoWork against a new Response, timing both. The log is written in
        /// the finally block, so exactly one Information entry is produced per call, whether it
        /// succeeds, fails or throws. If DoWork throws, whatever it already put in Data and Info is
        /// kept and only Result is changed to FAILURE.
        /// </summary>
        private Response<T> BaseMethod<T>(Action<StringBuilder> Logging, Action<Response<T>> DoWork)
        {
            Response<T> theResponse = new Response<T>();
            StringBuilder apiLog = new StringBuilder();
            Stopwatch sw = new Stopwatch();
            sw.Restart();
            try
            {
                Logging.Invoke(apiLog);
                DoWork.Invoke(theResponse);
            }
            catch (Exception exc)
            {
                // The full exception, including its stack trace, goes to a separate Error entry,
                // while the per-call log gets only a short abort note.
                StringManager.GuardedWriteToEventLog(m_EventLogSourceName, exc.ToString(), EventLogEntryType.Error);
                apiLog.AppendFormat("Call aborted.\r\n");
                theResponse.Result = FAILURE;
                // The finally block still runs after this return, so the Information entry
                // includes the abort note, the duration, and the failure result and Info.
                return theResponse;
            }
            finally
            {
                sw.Stop();
                apiLog.AppendFormat("Duration: {0} ms\r\n", sw.ElapsedMilliseconds);
                // Result and Info are appended only for failures, so a successful call's entry
                // holds just the request details and the duration.
                if (theResponse.Result == FAILURE)
                {
                    apiLog.AppendFormat("Result: {0}\r\n", theResponse.Result);
                    apiLog.AppendFormat("Info: {0}\r\n", theResponse.Info);
                }
                WriteToLog(apiLog);
            }
            return theResponse;
        }

        /// <summary>
        /// Builds a GUID-named .aml path in the user's temp directory, drawing new GUIDs until no
        /// file of that name exists. The file is not created here; PushAndRunTask creates it right
        /// afterwards.
        /// </summary>
        private string GetTemporaryFileName()
        {
            string directory = InfoManager.GetUsersTempPath();
            string fileName = Path.Combine(directory, String.Format("{0}.aml", Guid.NewGuid()));
            while (File.Exists(fileName))
            {
                fileName = Path.Combine(directory, String.Format("{0}.aml", Guid.NewGuid()));
            }
            return fileName;
        }

        /// <summary>
        /// Turns a brace-wrapped list into variable constructs. escapeQuotes is false here, so
        /// names and values are escaped with their quotes still attached. For example, {"a","x;y"}
        /// gives the value "x**q_symb**y" with its quotes kept.
        /// </summary>
        private List<VariableConstruct> ExtractVariables(string variables)
        {
            return ExtractParameters(variables)
                            .Select((x) => new VariableConstruct()
                            {
                                Name = EscapeSpecialCharacters(x.Key),
                                InitalValue = EscapeSpecialCharacters(x.Value)
                            }).ToList();
        }
        /// <summary>
        /// Parses a JSON array of objects and flattens every property of every object into one
        /// list, taking each value's ToString. For example, [{"a":"1","b":"2"}] gives a=1 and then
        /// b=2.
        /// </summary>
        private List<VariableInfo> ExtractVariablesFromJsonStr(string jsonStr)
        {
            List<VariableInfo> variables = new List<VariableInfo>();

            JArray jsonVariables = JArray.Parse(jsonStr);
            foreach (JToken token in jsonVariables)
            {
                foreach (JProperty prop in token)
                {
                    variables.Add(new VariableInfo
                    {
                        Name = prop.Name,
                        Value = prop.Value.ToString()
                    });
                }
            }
            return variables;
        }

        private string EscapeSpecialCharacters(string text)
        {
            //Need to escape not only the quotes but "=" and ";" too. 
            //This way the $VARIABLE=x;y=z$ will be consumed and retrieved correctly
            text = text.Replace(";", "**q_symb**").Replace("=", "**e_symb**").Replace("\\", "**b_symb**");
            // The length is checked after the replacements above, so a length of exactly 2 means
            // the value was a bare pair of quotes. For example, "" becomes "**empty_symb**".
            if (text.Length != 2)
            {
                // Only quotes strictly inside the outer pair are replaced. For example, "say "hi""
                // becomes "say **qu_symb**hi**qu_symb**", and the outer quotes are kept.
                string srcText = text.Substring(1, text.Length - 2);
                if (srcText.Contains("\""))
                {
                    text = "\"" + srcText.Replace("\"", "**qu_symb**") + "\"";
                }
            }
            else
            {
                text = text.Replace("\"\"", "\"**empty_symb**\"");
            }
            return text;
        }

        /// <summary>
        /// Parses the form {"k1","v1"|"k2","v2"}: braces are required, pairs are split on |, and
        /// each name and value are split on a single comma and must be quoted. Any deviation throws
        /// FormatException, while a null or whitespace string returns an empty dictionary.
        /// </summary>
        private Dictionary<string, string> ExtractParameters(string parameters, bool escapeQuotes = false)
        {
            var result = new Dictionary<string, string>();

            //Extracting parameters
            if (!string.IsNullOrWhiteSpace(parameters))
            {
                if (!parameters.StartsWith("{") || !parameters.EndsWith("}"))
                    throw new FormatException("Invalid request format");

                // Removes only the outer braces; any other braces stay part of the text.
                parameters = parameters.Remove(0, 1);
                parameters = parameters.Remove(parameters.Length - 1, 1);

                // Splitting works on plain characters, so a | inside a quoted value splits the
                // pair in two. A comma inside a value gives three parts and is rejected below.
                var extractedParameters = parameters.Split('|');

                foreach (var p in extractedParameters)
                {
                    var key_value = p.Split(',');
                    if (key_value.Length != 2)
                        throw new FormatException("Invalid request format");

                    string key = key_value[0];
                    string value = key_value[1];

                    // A value may be just a pair of quotes, which EscapeSpecialCharacters later
                    // turns into the empty marker.
                    if (!(key.StartsWith("\"") && key.EndsWith("\"") && value.StartsWith("\"") && value.EndsWith("\"")))
                        throw new FormatException("Invalid request format");

                    // A name needs at least one character between its quotes: "" is rejected,
                    // while "a" passes.
                    if (string.IsNullOrWhiteSpace(key) || key.Length < 3)
                        throw new FormatException("Parameter name can't be empty.");

                    // Duplicate names keep their first value. The duplicate check uses the
                    // still-quoted name, and quotes are removed only afterwards when escapeQuotes
                    // is set.
                    if (!result.ContainsKey(key))
                    {
                        if (escapeQuotes)
                        {
                            // Trim removes every leading and trailing quote, not just one, so
                            // ""x"" becomes x.
                            key = key.Trim('"');
                            value = value.Trim('"');
                        }
                        result.Add(key, value);
                    }
                }

            }

            return result;
        }
        #endregion
    }
}
