using System;
using System.IO;
using System.Net;
using System.Threading;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF.AMTS;
using BelveNex.Utilities.v11;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    ///		The Desktop API host over the task service, called over HTTP with JSON. Under Mono a
    ///		POST carries every query parameter of its template and a JSON body.
    /// </summary>
    public class DesktopApiTests
    {
        [Fact]
        public void InfoAndPing_Answer_PingWithoutCredentials()
        {
            using (var api = new ApiHost(60))
            {
                JObject info = api.Call("GET", "info/get");
                Assert.Equal("success", (string)info["Result"]);
                // The info endpoint reports the product name under Data.
                Assert.Equal("Belvenex 2022", (string)info["Data"]["Product"]);

                HttpStatusCode status;
                // Passing null as authorization sends no Authorization header at all.
                JObject ping = api.Call("GET", "ping", null, null, out status);
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal("success", (string)ping["Result"]);
            }
        }

        [Fact]
        public void ManagedTaskRun_StartsOrWaitsForTheRun_WithVariablesAndLog()
        {
            string logLocation = NewFolder();
            // Runs last half a second, so the blocking call below returns once the run ends.
            using (var api = new ApiHost(0.5))
            {
                // With block=false the call returns as soon as the instance is started, giving its
                // InstanceID.
                JObject started = api.Call("POST", RunPath("7", false, "", logLocation));
                Assert.Equal("success", (string)started["Result"]);
                Assert.False(string.IsNullOrEmpty((string)started["Data"]["InstanceID"]));

                // The variables text holds braced pairs of two quoted strings separated by '|',
                // and an empty value is allowed. With block=true the answer carries the outcome
                // and the variables in the order given.
                JObject ended = api.Call("POST", RunPath("7", true, "{\"path\",\"C:\\temp\\out\"|\"other\",\"\"}", logLocation));
                Assert.Equal("success", (string)ended["Data"]["Result"]);
                Assert.Equal("C:\\temp\\out", (string)ended["Data"]["Variables"][0]["Value"]);
                Assert.Equal("other", (string)ended["Data"]["Variables"][1]["Name"]);
                Assert.Equal("", (string)ended["Data"]["Variables"][1]["Value"]);
                string instanceID = (string)ended["Data"]["InstanceID"];
                // A non-empty location sets log=true, so a CSV named after the instance is written
                // there.
                Assert.Contains(instanceID, File.ReadAllText(Path.Combine(logLocation, instanceID + ".csv")));
            }
        }

        /// <summary>
        /// The cases are missing braces, an unquoted name, three items in a pair, and an empty
        /// name. The first three fail as bad format; the last has its own message.
        /// </summary>
        [Theory]
        [InlineData("\"name\",\"value\"", "Invalid request format")]
        [InlineData("{name,\"value\"}", "Invalid request format")]
        [InlineData("{\"name\",\"value\",\"more\"}", "Invalid request format")]
        [InlineData("{\"\",\"value\"}", "Parameter name can't be empty.")]
        public void VariablesText_IsRefusedBeforeTheRun(string variables, string info)
        {
            using (var api = new ApiHost(60))
            {
                JObject answer = api.Call("POST", RunPath("7", false, variables, ""));
                Assert.Equal("failure", (string)answer["Result"]);
                Assert.Equal(info, (string)answer["Info"]);
                Assert.Empty(Statistics(api).RunningTasks);
            }
        }

        [Fact]
        public void PushAndRun_RunsThePushedAml_AsTheGivenAccount()
        {
            const string aml = "<AMTASK><STEP/></AMTASK>";
            string logLocation = NewFolder();
            //	Under Mono a query value is cut at '=': these lengths give base64 without padding
            string runas = string.Format("{{\"{0}\",\"{1}\"}}", StringManager.EncryptWithMostAdvanced("corporate\\alice.smith"), StringManager.EncryptWithMostAdvanced("alice-password-1"));
            using (var api = new ApiHost(0.5))
            {
                api.Call("POST", PushPath(false, "", "", ""), Body(aml));
                string taskPath = ((RunningTaskConstruct)Statistics(api).RunningTasks[0]).TaskPath;
                Assert.Equal(aml, File.ReadAllText(taskPath));

                // Blocks with runas set, so the log can be read once the call returns.
                JObject ended = api.Call("POST", PushPath(true, "{\"v\",\"1\"}", runas, logLocation), Body(aml));
                Assert.Equal("success", (string)ended["Data"]["Result"]);
                Assert.Equal("1", (string)ended["Data"]["Variables"][0]["Value"]);
                string instanceID = (string)ended["Data"]["InstanceID"];
                // The decrypted user name appears as its own comma-separated field in the log.
                Assert.Contains(",corporate\\alice.smith,", File.ReadAllText(Path.Combine(logLocation, instanceID + ".csv")));

                // An empty aml value is refused with its own message.
                JObject noAml = api.Call("POST", PushPath(false, "", "", ""), Body(""));
                Assert.Equal("AML is not provided.", (string)noAml["Info"]);
            }
        }

        [Fact]
        public void PushAndRun_RefusesRunasTextThatDoesNotDecrypt()
        {
            using (var api = new ApiHost(60))
            {
                // Plain-text credentials fail decryption, and no run is started.
                JObject answer = api.Call("POST", PushPath(false, "", "{\"corp\\\\alice\",\"alice-pw\"}", ""), Body("<AMTASK/>"));
                Assert.Equal("failure", (string)answer["Result"]);
                Assert.Equal("Can't decrypt username or password with AES256", (string)answer["Info"]);
                Assert.Empty(Statistics(api).RunningTasks);
            }
        }

        [Fact]
        public void GetInstance_TellsRunningQueuedAndCompleted()
        {
            // Three seconds is long enough to see one instance running and one queued, yet short
            // enough for WaitForEnd's polling.
            using (var api = new ApiHost(3))
            {
                string first = Start(api, "{\"v\",\"1\"}");
                string second = Start(api, "");
                Assert.Equal("running", (string)api.Call("GET", InstancePath(first, "get"))["Data"]["Result"]);
                Assert.Equal("queued", (string)api.Call("GET", InstancePath(second, "get"))["Data"]["Result"]);

                // Polls until the first instance leaves the running state.
                JObject ended = WaitForEnd(api, first);
                Assert.Equal("success", (string)ended["Data"]["Result"]);
                Assert.Equal(first, (string)ended["Data"]["InstanceID"]);
                Assert.Equal("v", (string)ended["Data"]["Variables"][0]["Name"]);

                // An id the service never issued is refused.
                JObject unknown = api.Call("GET", InstancePath("no-such-instance", "get"));
                Assert.Equal("failure", (string)unknown["Result"]);
                Assert.Equal("Invalid Instance ID", (string)unknown["Info"]);
            }
        }

        [Fact]
        public void StopInstance_StopsRunningAndQueued_AndTheyShowAsStopped()
        {
            using (var api = new ApiHost(60))
            {
                string running = Start(api, "");
                string queued = Start(api, "");
                // The queued instance is stopped first, then the running one, and both report
                // stopped.
                Assert.Equal("stopped", (string)api.Call("POST", InstancePath(queued, "stop"))["Data"]["Result"]);
                Assert.Equal("stopped", (string)api.Call("POST", InstancePath(running, "stop"))["Data"]["Result"]);
                Assert.Empty(Statistics(api).RunningTasks);

                //	Only a successful instance gives back its id
                JObject stopped = api.Call("GET", InstancePath(running, "get"));
                Assert.Equal("stopped", (string)stopped["Data"]["Result"]);
                Assert.Null((string)stopped["Data"]["InstanceID"]);

                // A stopped instance can't be stopped again and is treated as unknown.
                Assert.Equal("Invalid Instance ID", (string)api.Call("POST", InstancePath(running, "stop"))["Info"]);
            }
        }

        [Fact]
        public void RunningInstances_ListsRunningAndQueued()
        {
            using (var api = new ApiHost(60))
            {
                string running = Start(api, "");
                string queued = Start(api, "");

                // Data is an array in start order, and Name is the task id given in the path.
                JArray instances = (JArray)api.Call("GET", "tasks/instances/running/get")["Data"];
                Assert.Equal(2, instances.Count);
                Assert.Equal(running, (string)instances[0]["InstanceID"]);
                Assert.Equal(queued, (string)instances[1]["InstanceID"]);
                Assert.Equal("7", (string)instances[0]["Name"]);
            }
        }

        [Fact]
        public void Authorization_RefusesMissingWrongAndMalformedCredentials()
        {
            using (var api = new ApiHost(60))
            {
                // The five cases are: no header, a wrong password, text that isn't base64, the
                // password with no user name, and the Bearer scheme instead of Basic.
                foreach (string authorization in new[] { null, "Basic " + ApiHost.Base64("admin:wrong"), "Basic ***", "Basic " + ApiHost.Base64(ApiHost.Password), "Bearer " + ApiHost.Password })
                {
                    HttpStatusCode status;
                    JObject answer = api.Call("POST", RunPath("7", false, "", ""), null, authorization, out status);
                    Assert.Equal(HttpStatusCode.Unauthorized, status);
                    Assert.Equal("unauthorized", (string)answer["Result"]);
                }
                // None of the refused calls started a run.
                Assert.Empty(Statistics(api).RunningTasks);
            }
        }

        #region Helpers

        /// <summary>
        /// The log flag follows whether a location is given, and logName is always empty. For
        /// example, RunPath("7", false, "", "") gives
        /// managedtask/7/run?block=false&amp;variables=&amp;log=false&amp;logName=&amp;logLocation=.
        /// </summary>
        private static string RunPath(string taskId, bool block, string variables, string logLocation)
        {
            return string.Format("managedtask/{0}/run?block={1}&variables={2}&log={3}&logName=&logLocation={4}",
                taskId, Flag(block), Uri.EscapeDataString(variables), Flag(logLocation != ""), Uri.EscapeDataString(logLocation));
        }

        /// <summary>
        /// Same scheme as RunPath, with a fixed task name and an escaped runas parameter.
        /// </summary>
        private static string PushPath(bool block, string variables, string runas, string logLocation)
        {
            return string.Format("tasks/run?taskName=pushed&block={0}&variables={1}&runas={2}&log={3}&logName=&logLocation={4}",
                Flag(block), Uri.EscapeDataString(variables), Uri.EscapeDataString(runas), Flag(logLocation != ""), Uri.EscapeDataString(logLocation));
        }

        private static string InstancePath(string instanceID, string action)
        {
            return "tasks/instances/" + instanceID + "/" + action;
        }

        private static string Flag(bool value)
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// Produces the JSON body {"aml": ...} that the push endpoint reads.
        /// </summary>
        private static string Body(string aml)
        {
            return new JObject(new JProperty("aml", aml)).ToString();
        }

        /// <summary>
        /// Starts task 7 without blocking and returns the new InstanceID.
        /// </summary>
        private static string Start(ApiHost api, string variables)
        {
            return (string)api.Call("POST", RunPath("7", false, variables, ""))["Data"]["InstanceID"];
        }

        private static GetTaskProcessingStatisticsResponseMessage Statistics(ApiHost api)
        {
            return api.TaskService.GetTaskProcessingStatistics(new GetTaskProcessingStatisticsRequestMessage(), null);
        }

        /// <summary>
        /// Returns the first answer whose result is neither running nor queued. Otherwise it
        /// returns whatever the 101st call gives, after 100 pauses of 200 ms, about 20 seconds.
        /// </summary>
        private static JObject WaitForEnd(ApiHost api, string instanceID)
        {
            for (int attempt = 0; ; attempt++)
            {
                JObject instance = api.Call("GET", InstancePath(instanceID, "get"));
                string result = (string)instance["Data"]["Result"];
                if ((result != "running" && result != "queued") || attempt == 100)
                    return instance;
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// A new GUID-named folder under the temp path, so each test's log files are kept apart.
        /// </summary>
        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        #endregion
    }
}
