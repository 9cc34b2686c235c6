/*
 * Declares the HTTP/JSON operations that the desktop side exposes through WCF: a system info
 * query, a ping, starting a task either by id or from task content sent in the request, and
 * reading or stopping task instances. Each operation wraps its payload in the generic Response
 * envelope from the messages namespace, so callers always unwrap one shape. Routes and verbs come
 * entirely from the UriTemplate attributes, which WCF matches against incoming URLs.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using AM = BelveNex;
using API_Messages = BelveNex.Communications.Server.AMTS.Desktop.API.Messages;

namespace BelveNex.Communications.Server.AMTS.Desktop.API
{
    /// <summary>
    /// WCF Service Contract to be called by AMTS Server
    /// </summary>
    [ServiceContract]
    interface IBelvenexService
    {
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "info/get", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        API_Messages.Response<API_Messages.SystemInfo> GetSystemInfo();

        /// <summary>
        /// Has no payload type, so only the envelope's own fields carry information back to the
        /// caller.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "ping", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        API_Messages.Response<object> Ping();


        /// <summary>
        /// Run already existing task on Desktop class
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
            UriTemplate = "managedtask/{taskId}/run?block={block}&variables={variables}&log={log}&logName={logName}&logLocation={logLocation}",
            ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        API_Messages.Response<API_Messages.InstanceInfo> RunTask(string taskId, bool block, string variables, bool log, string logName, string logLocation);

        /// <summary>
        /// The aml parameter is absent from the UriTemplate, so WCF reads it from the JSON body;
        /// WrappedRequest means the body is an object with a member named aml. All other parameters
        /// bind from the query string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
            UriTemplate = "tasks/run?taskName={taskName}&block={block}&variables={variables}&runas={runas}&log={log}&logName={logName}&logLocation={logLocation}",
            ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json)]
        API_Messages.Response<API_Messages.InstanceInfo> PushAndRunTask(string aml, string taskName, bool block, string variables, string runas, bool log, string logName, string logLocation);

        /// <summary>
        /// Get running instance by instance Id
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "tasks/instances/{instanceId}/get", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        API_Messages.Response<API_Messages.InstanceInfo> GetInstance(string instanceId);

        /// <summary>
        /// Stop running instance
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "tasks/instances/{instanceId}/stop", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        API_Messages.Response<API_Messages.InstanceInfo> StopInstance(string instanceId);

        /// <summary>
        /// This route shares its shape with the GetInstance route, but WCF prefers literal segments
        /// over variables, so a request for "running" lands here and never reaches GetInstance.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "tasks/instances/running/get", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        API_Messages.Response<IEnumerable<API_Messages.InstanceInfo>> GetRunningInstances();
    }
}
