using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using BelveNex.Utilities.v11;

namespace BelveNex.Communications.Server.AMTS.Desktop.API
{
    /// <summary>
    ///		Hosts the Desktop REST API: one BelvenexService behind a web endpoint
    /// </summary>
    public class BelvenexServiceHost
    {
        #region Constants

        private const int API_PORT = 9708;
        private const string API_PATH = "api";

        #endregion

        #region Properties

        public IAMTS ServerImplementor
        {
            // This is write-only and must be set before Init, because Init hands it to the one
            // service object it builds. Setting it after Init does not reach that object.
            set { m_ServerImplementor = value; }
        }

        #endregion

        #region Data Members

        private IAMTS m_ServerImplementor = null;
        private WebServiceHost m_ServiceHost = null;
        private string m_EventLogSourceName = "Belvenex 2022";

        #endregion

        #region Methods

        /// <summary>
        ///		Builds the web service host around one service instance
        /// </summary>
        public void Init()
        {
            string servicePrefix = string.Format("http://{0}:{1}/{2}/", "0.0.0.0", API_PORT, API_PATH);
            string msg = string.Format("Service is bound to:    {0}", servicePrefix);
            StringManager.GuardedWriteToEventLog(m_EventLogSourceName, msg, EventLogEntryType.Information);

            m_ServiceHost = new WebServiceHost(new BelvenexService(m_ServerImplementor), new Uri(servicePrefix));

            //	One instance serves every call, and calls may overlap (a blocking run waits inside one)
            ServiceBehaviorAttribute serviceBehavior = m_ServiceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            // WCF will not open a host that was given a service object unless InstanceContextMode
            // is Single.
            serviceBehavior.InstanceContextMode = InstanceContextMode.Single;
            serviceBehavior.ConcurrencyMode = ConcurrencyMode.Multiple;

            ServiceEndpoint endpoint = m_ServiceHost.AddServiceEndpoint(typeof(IBelvenexService), new WebHttpBinding(), "");

            //	Mono dispatches to the first operation whose template matches, so the literal
            //	tasks/instances/running/get must come before tasks/instances/{instanceId}/get
            OperationDescription runningInstances = endpoint.Contract.Operations.Find("GetRunningInstances");
            endpoint.Contract.Operations.Remove(runningInstances);
            endpoint.Contract.Operations.Insert(0, runningInstances);
        }

        public void Open()
        {
            // Open and Close need Init to have run first; before that m_ServiceHost is still null.
            m_ServiceHost.Open();
        }

        public void Close()
        {
            m_ServiceHost.Close();
        }

        #endregion
    }
}
