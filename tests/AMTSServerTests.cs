using System.Net;
using System.Net.Sockets;
using BelveNex.Communications.Server.AMTS;
using Xunit;

namespace Backend.Tests
{
    public class AMTSServerTests
    {
        [Fact]
        public void OpenServesWsdl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var server = new AMTSWCFSuperServer();
            server.HTTPServicePort = port;
            server.Open();
            try
            {
                string wsdl = new WebClient().DownloadString("http://127.0.0.1:" + port + "/AMTS/?wsdl");
                Assert.Contains("IAMTSHTTPServiceContract", wsdl);
            }
            finally { server.Close(); }
        }
    }
}
