using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelveNex.Constructs.v11;
using BelveNex.Messages.WCF.AMTS;
using BelveNex.Utilities.v11;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    ///		The AMTS server opened by the task service, called over SOAP
    /// </summary>
    public class AMTSServerTests
    {
        [Fact]
        public void Open_ServesSoapAndWsdl_AndCloseDropsTheSessions()
        {
            // Declared outside the using block so the token can still be checked after Dispose has
            // closed the server.
            string token;
            var host = new AmtsHost();
            using (host)
            {
                // The ?wsdl query on the service address returns the metadata document, so finding
                // the contract name shows the metadata endpoint is open too.
                Assert.Contains("IAMTSHTTPServiceContract", new WebClient().DownloadString(host.Url + "?wsdl"));
                token = host.Authenticate(AmtsHost.Password);
                Assert.NotNull(host.Server.Service.GetSessionFromSessionID(token));
            }
            // Server.Service stays reachable after Close, and the same token no longer maps to a
            // session.
            Assert.Null(host.Server.Service.GetSessionFromSessionID(token));
        }

        [Fact]
        public void ConfigFile_IsRead_AndAMalformedOneFallsBackToPlainHttp()
        {
            // The host reads this file as it opens, so each version is written before the AmtsHost
            // that should see it is built.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AMTS.config.xml");
            try
            {
                //	Transport security asked for, with a certificate that is nowhere
                File.WriteAllText(path, SecurityConfig("CurrentUser"));
                // A valid store location with a subject search that finds no certificate makes
                // opening fail.
                Assert.ThrowsAny<Exception>(() => new AmtsHost());

                // A store location that can't be parsed counts as malformed, so the server opens
                // on plain HTTP and answers logins.
                File.WriteAllText(path, SecurityConfig("NoSuchStoreLocation"));
                using (var host = new AmtsHost())
                    Assert.False(string.IsNullOrEmpty(host.Authenticate(AmtsHost.Password)));
            }
            finally
            {
                // Runs even when an assertion fails, so no later host in the same base directory
                // picks the file up.
                File.Delete(path);
            }
        }

        [Fact]
        public void Authenticate_GivesATokenForTheRightPasswordOnly()
        {
            using (var host = new AmtsHost())
            {
                // A wrong password gives an empty token rather than a fault.
                Assert.Equal(string.Empty, host.Authenticate("wrong"));

                //	The channel of a rejected call is closed; the service goes on answering
                Thread.Sleep(1500);
                Assert.False(string.IsNullOrEmpty(host.Authenticate(AmtsHost.Password)));
                // The encrypted form of the password is accepted as well as the plain one.
                Assert.False(string.IsNullOrEmpty(host.Authenticate(StringManager.EncryptWithMostAdvanced(AmtsHost.Password))));

                //	Logins at once each keep their session
                var tokens = new ConcurrentBag<string>();
                // The 2000 logins go straight to the service object, bypassing HTTP. ConcurrentBag
                // collects the tokens from the worker threads. Every token must still resolve
                // afterwards, which shows no login replaced another's session.
                Parallel.For(0, 2000, i => tokens.Add(host.Server.Service.Authenticate(new AuthenticationRequestMessage { Password = AmtsHost.Password }).Token));
                Assert.All(tokens, token => Assert.NotNull(host.Server.Service.GetSessionFromSessionID(token)));
            }

            //	No answer from the task service is a rejection
            using (var host = new AmtsHost(new SilentTaskService()))
                Assert.Equal(string.Empty, host.Authenticate(AmtsHost.Password));
        }

        [Fact]
        public void SessionGatedCalls_AreHandedOnForAKnownTokenOnly()
        {
            using (var host = new AmtsHost())
            {
                string token = host.Authenticate(AmtsHost.Password);
                host.Client.RunTask(new RunTaskRequestMessage { Token = token, TaskID = "42" });

                var statistics = host.Client.GetTaskProcessingStatistics(new GetTaskProcessingStatisticsRequestMessage { Token = token });
                Assert.Equal("42", ((RunningTaskConstruct)statistics.RunningTasks[0]).TaskName);
                // An unknown token gets a null response instead of a fault, and nothing is handed
                // on.
                Assert.Null(host.Client.GetTaskProcessingStatistics(new GetTaskProcessingStatisticsRequestMessage { Token = "{unknown}" }));
            }
        }

        [Fact]
        public void Preferences_AreStoredEncrypted_AndReturnedDecrypted()
        {
            using (var host = new AmtsHost())
            {
                string token = host.Authenticate(AmtsHost.Password);
                var preferences = new AgentPropertiesConstruct { DefaultUserPassword = "user-pw" };
                host.Client.SetTaskServicePreferences(new SetTaskServicePreferencesRequestMessage { Token = token, Preferences = preferences });

                string stored = host.TaskService.GetTaskServicePreferences(new GetTaskServicePreferencesRequestMessage(), null).Preferences.DefaultUserPassword;
                Assert.NotEqual("user-pw", stored);
                Assert.Equal("user-pw", StringManager.DecryptWithMostAdvanced(stored));
                var answer = host.Client.GetTaskServicePreferences(new GetTaskServicePreferencesRequestMessage { Token = token });
                Assert.Equal("user-pw", answer.Preferences.DefaultUserPassword);
            }
        }

        [Fact]
        public void HistoryEvents_AreFilteredByInstanceID()
        {
            using (var host = new AmtsHost())
            {
                string token = host.Authenticate(AmtsHost.Password);
                string first = host.Client.RunTask(new RunTaskRequestMessage { Token = token, TaskID = "1" }).InstanceID;
                host.Client.RunTask(new RunTaskRequestMessage { Token = token, TaskID = "2" });
                host.Client.StopRunningTasks(new StopRunningTasksRequestMessage { Token = token, InstanceIDsToStop = new ArrayList { first } });

                //	The first started and ended, the second started
                Assert.Equal(3, host.Client.GetTaskHistoryEvents(new GetTaskHistoryEventsRequestMessage { Token = token }).Events.Count);
                // With InstanceID set, only the start and end events of the first run remain.
                var events = host.Client.GetTaskHistoryEvents(new GetTaskHistoryEventsRequestMessage { Token = token, InstanceID = first }).Events;
                Assert.Equal(2, events.Count);
                Assert.All(events.Cast<TaskServiceTaskHistoryEventConstruct>(), evt => Assert.Equal(first, evt.InstanceID));
            }
        }

        [Fact]
        public void HolidayFile_TravelsCompressed_AndIsKeptDecompressed()
        {
            // Multi-line text, so the round trip also carries the newline.
            const string holidays = "2026-12-25 Christmas Day\n2027-01-01 New Year's Day";
            using (var host = new AmtsHost())
            {
                string token = host.Authenticate(AmtsHost.Password);

                //	Without the prefix the file is kept as it is
                host.Client.SetHolidayFile(new SetHolidayFileRequestMessage { Token = token, HolidayFile = holidays });
                string sent = host.Client.GetHolidayFile(new GetHolidayFileRequestMessage { Token = token }).HolidayFile;
                // The server compresses on the way out and marks the payload with this prefix.
                Assert.StartsWith("***Compressed***", sent);
                // The part after the prefix is base64 of deflated UTF-16 text, as Decompress reads
                // it.
                Assert.Equal(holidays, Decompress(sent.Substring("***Compressed***".Length)));

                // Clears the stored file first, so the last assertion can pass only if the
                // compressed upload was decompressed on the way in.
                host.TaskService.SetHolidayFile(new SetHolidayFileRequestMessage(), null);
                host.Client.SetHolidayFile(new SetHolidayFileRequestMessage { Token = token, HolidayFile = sent });
                Assert.Equal(holidays, host.TaskService.GetHolidayFile(new GetHolidayFileRequestMessage(), null).HolidayFile);
            }
        }

        [Fact]
        public void LicenceCalls_NeedNoSession_AndTheTrialKeyIsRefused()
        {
            using (var host = new AmtsHost())
            {
                // Neither request carries a token, yet both succeed.
                Assert.True(host.Client.GetLicenseKeyInfo(new GetLicenseKeyInfoRequestMessage()).ResponseResult);
                Assert.True(host.Client.ApplyLicenseKey(new ApplyLicenseKeyRequestMessage()).ResponseResult);

                // A trial request is answered with an empty key, but it still echoes the token and
                // returns the MessageID as ResponseToMessageID.
                var trial = host.Client.GetTrialLicenseKey(new GetTrialLicenseKeyRequestMessage { Token = "no-session", MessageID = "m7" });
                Assert.Equal(string.Empty, trial.TrialLicenseKey);
                Assert.Equal("no-session", trial.Token);
                Assert.Equal("m7", trial.ResponseToMessageID);
            }
        }

        [Fact]
        public void DesktopApi_IsNotStarted_WithoutAValidOEMLicence()
        {
            using (new AmtsHost())
            {
                // Nothing listens on the Desktop API port, so the request fails at connection time
                // with no HTTP answer.
                var refused = Assert.Throws<WebException>(() => new WebClient().DownloadString(ApiHost.BaseUrl + "ping"));
                Assert.Equal(WebExceptionStatus.ConnectFailure, refused.Status);
            }
        }

        /// <summary>
        /// Builds a config that asks for transport security with a subject-name search for a
        /// certificate name that isn't expected to exist. Only the store location varies; for
        /// example, "CurrentUser" is a real location and "NoSuchStoreLocation" is not.
        /// </summary>
        private static string SecurityConfig(string certStoreLocation)
        {
            return "<AMTS><UseSecurity>true</UseSecurity><CertStoreLocation>" + certStoreLocation + "</CertStoreLocation>"
                + "<CertStoreName>My</CertStoreName><CertSearchType>FindBySubjectName</CertSearchType>"
                + "<CertSearchValue>no-such-certificate</CertSearchValue></AMTS>";
        }

        /// <summary>
        /// Encoding.Unicode is UTF-16 little-endian. The compressed text must be read with that
        /// encoding to come back unchanged.
        /// </summary>
        private static string Decompress(string base64)
        {
            using (var deflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
            using (var reader = new StreamReader(deflate, Encoding.Unicode))
                return reader.ReadToEnd();
        }
    }
}
