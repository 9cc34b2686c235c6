using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using BelveNex.Communications.Server.AMTS;
using BelveNex.Communications.Server.AMTS.Desktop.API;
using BelveNex.Messages.WCF.AMTS;
using BelveNex.TaskService;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    ///		The AMTS server as the task service opens it, with a SOAP client on 127.0.0.1
    /// </summary>
    public sealed class AmtsHost : IDisposable
    {
        public const string Password = "s3cret";

        public readonly TaskServiceStandIn TaskService;
        public readonly SuperServer Server = new SuperServer();
        /// <summary>
        /// Picked once, while fields initialise, before the constructor body uses it.
        /// </summary>
        public readonly int Port = FreePort();
        public string Url { get { return "http://127.0.0.1:" + Port + "/AMTS/"; } }
        public readonly IAMTSHTTPServiceContract Client;
        private readonly ChannelFactory<IAMTSHTTPServiceContract> m_Factory;

        public AmtsHost(TaskServiceStandIn taskService = null)
        {
            TaskService = taskService ?? new TaskServiceStandIn(Password, TimeSpan.FromMinutes(5));
            Server.ServerImplementor = TaskService;
            Server.HTTPServicePort = Port;
            // The implementor and port are set before Open, which starts the listeners.
            Server.Open();
            // The binding has no security, matching the plain http address in Url.
            m_Factory = new ChannelFactory<IAMTSHTTPServiceContract>(new BasicHttpBinding(), Url);
            Client = m_Factory.CreateChannel();
        }

        public string Authenticate(string password)
        {
            return Client.Authenticate(new AuthenticationRequestMessage { Password = password }).Token;
        }

        public void Dispose()
        {
            // Abort drops the client channel at once without a closing exchange, and then closing
            // the server drops its sessions.
            m_Factory.Abort();
            Server.Close();
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free port, which is read back and released. Another
        /// process could still take it before the server opens.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    ///		A task service whose Authenticate gives no answer
    /// </summary>
    public class SilentTaskService : TaskServiceStandIn, IAMTS
    {
        public SilentTaskService() : base(AmtsHost.Password, TimeSpan.FromMinutes(5)) { }

        /// <summary>
        /// Because the class lists IAMTS again, this explicit implementation replaces only
        /// Authenticate for calls made through the interface.
        /// </summary>
        AuthenticationResponseMessage IAMTS.Authenticate(AuthenticationRequestMessage Request, AMTSSession theSession)
        {
            return null;
        }
    }

    /// <summary>
    ///		Lets a test see the sessions of the super server's service
    /// </summary>
    public class SuperServer : AMTSWCFSuperServer
    {
        /// <summary>
        /// Exposes the server's m_WCFServer field so tests can look up sessions by token.
        /// </summary>
        public AMTSWCFServer Service { get { return m_WCFServer; } }
    }

    /// <summary>
    ///		The Desktop API host over the task service stand-in, with a JSON client on 127.0.0.1
    /// </summary>
    public sealed class ApiHost : IDisposable
    {
        public const string Password = "api-pass";
        /// <summary>
        /// Fixed, so only one ApiHost can be open at a time.
        /// </summary>
        public const string BaseUrl = "http://127.0.0.1:9708/api/";

        public readonly TaskServiceStandIn TaskService;
        private readonly BelvenexServiceHost m_Host = new BelvenexServiceHost();

        public ApiHost(double runSeconds)
        {
            TaskService = new TaskServiceStandIn(Password, TimeSpan.FromSeconds(runSeconds));
            m_Host.ServerImplementor = TaskService;
            // Init comes before Open.
            m_Host.Init();
            m_Host.Open();
        }

        /// <summary>
        /// The header value is "Basic " followed by base64 of "admin:api-pass".
        /// </summary>
        public static readonly string Authorization = "Basic " + Base64("admin:" + Password);

        public JObject Call(string method, string path, string body = null)
        {
            HttpStatusCode status;
            return Call(method, path, body, Authorization, out status);
        }

        public JObject Call(string method, string path, string body, string authorization, out HttpStatusCode status)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            request.Method = method;
            if (authorization != null)
                request.Headers[HttpRequestHeader.Authorization] = authorization;
            // A POST always carries a JSON body, "{}" when none is given.
            if (body != null || method == "POST")
            {
                request.ContentType = "application/json";
                byte[] content = Encoding.UTF8.GetBytes(body ?? "{}");
                using (Stream stream = request.GetRequestStream())
                    stream.Write(content, 0, content.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException err) when (err.Response != null)
            {
                response = (HttpWebResponse)err.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                status = response.StatusCode;
                // Every answer is parsed as a JSON object, so a non-JSON body throws here.
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        public static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public void Dispose()
        {
            // Closing the host frees port 9708 for the next test.
            m_Host.Close();
        }
    }
}
