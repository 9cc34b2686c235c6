// The start: does the task service's part as the host program would, and no more. It makes
// the task service stand-in, makes the AMTS server, hands it the stand-in and the port, and
// opens it until Enter is pressed.
using System;
using System.Threading;
using BelveNex.Communications.Server.AMTS;
using BelveNex.TaskService;

namespace AMTSHost
{
    public static class Program
    {
        private static readonly TimeSpan RUN_DURATION = TimeSpan.FromSeconds(5);

        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: AMTSHost.exe <HTTP port> <remote-administration password>");
                return 2;
            }

            AMTSWCFSuperServer server = new AMTSWCFSuperServer();
            server.ServerImplementor = new TaskServiceStandIn(args[1], RUN_DURATION);
            server.HTTPServicePort = port;
            server.Open();
            Console.WriteLine("AMTS server listening: SOAP at http://127.0.0.1:{0}/AMTS/, WSDL at http://127.0.0.1:{0}/AMTS/?wsdl", port);
            Console.WriteLine("Press Enter to stop.");

            //	With no console input, run until the process is ended
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);

            server.Close();
            return 0;
        }
    }
}
