/*
 * Builds a WCF ServiceHost around one service object and serves it over basic HTTP, or over HTTPS
 * when security is on. The caller sets ServiceInstance and the port, then calls Init. Init reads
 * optional certificate settings from an XML file next to the executable and picks the scheme and
 * port from them. It then adds one endpoint for IAMTSHTTPServiceContract and raises the size
 * quotas, metadata, fault-detail and throttling settings on the host description. Init creates and
 * configures m_HTTPServiceHost but does not open it.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Diagnostics;
using System.Xml;
using BelveNex.Constructs.v11.Licensing;
using BelveNex.Utilities.v11;

namespace BelveNex.Communications.Server.AMTS
{

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	[Guid("7E763B21-9F66-437D-9CF8-8A456E89D2D7")]
	public class AMTSWCFServerHost : AMTSWCFServerHostBase
	{
		#region constants

		/// <summary>
		/// When security is on, the listening port is m_HTTPServicePort plus this offset, so 8080
		/// becomes 8095.
		/// </summary>
		const int SSL_OFFSET = 15;
		/// <summary>
		/// Sizes are given in megabytes, so 100 * 1024 * 1024 gives 104,857,600 bytes.
		/// </summary>
		const int MAXRECEIVEDMESSAGESIZE_MEGABYTES = 100;

		#endregion

		#region Properties

		/// <summary>
		/// Write-only, and the object is handed to ServiceHost in Init, so it must be set before
		/// Init runs.
		/// </summary>
		public AMTSWCFServer ServiceInstance
		{
			set
			{
				m_ServiceInstance = value;
			}
		}

		#endregion

		#region Data Members

		private AMTSWCFServer	m_ServiceInstance		= null;
		/// <summary>
		/// Event log source under which Init records the address the service is bound to.
		/// </summary>
		private string			m_EventLogSourceName	= "Belvenex 2022";

		#endregion

		#region Construction and Destruction

		public AMTSWCFServerHost() {}

		#endregion

		#region Methods
		
		/// <summary>
		///		Initializes Service Host with a particular binding
		/// </summary>
		public void Init()
		{
			try
			{
				#region Schannel Hardening

				//	========================================================================
				//	Harden against TLS1.0, so that Windows Server 2008 R2 has TLS1.1/1.2 on
				//	========================================================================
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

				#endregion

				#region SSL Configuration

				// A missing element or a bad bool or enum name lands in the catch below, which
				// turns security off so the host falls back to plain HTTP.
				try
				{
					string sslConfigFilename = @"AMTS.config.xml";
					string sslConfigFilepath = InfoManager.GetExePath();
					sslConfigFilepath = Path.Combine(sslConfigFilepath, sslConfigFilename);
					// If the file is absent, m_UseSecurity keeps whatever value it already had.
					if (File.Exists(sslConfigFilepath) == true)
					{
						string sslConfigBody = FileUtilities.ReadAllText(sslConfigFilepath);
						string sslInfo_UseSecurity = InfoManager.GetXmlElementValue(sslConfigBody, "UseSecurity");
						string sslInfo_CertStoreLocation = InfoManager.GetXmlElementValue(sslConfigBody, "CertStoreLocation");
						string sslInfo_CertStoreName = InfoManager.GetXmlElementValue(sslConfigBody, "CertStoreName");
						string sslInfo_CertSearchType = InfoManager.GetXmlElementValue(sslConfigBody, "CertSearchType");
						string sslInfo_CertSearchValue = InfoManager.GetXmlElementValue(sslConfigBody, "CertSearchValue");

						// Parsed before the enums, so a true value that is followed by a failing
						// enum parse is reset to false by the catch.
						m_UseSecurity = bool.Parse(sslInfo_UseSecurity);
						// This Enum.Parse overload matches member names case-sensitively, for
						// example LocalMachine.
						m_CertStoreLocation = (System.Security.Cryptography.X509Certificates.StoreLocation)Enum.Parse(m_CertStoreLocation.GetType(), sslInfo_CertStoreLocation);
						m_CertStoreName = (System.Security.Cryptography.X509Certificates.StoreName)Enum.Parse(m_CertStoreName.GetType(), sslInfo_CertStoreName);
						m_CertSearchType = (System.Security.Cryptography.X509Certificates.X509FindType)Enum.Parse(m_CertSearchType.GetType(), sslInfo_CertSearchType);
						m_CertSearchValue = sslInfo_CertSearchValue;

						// Debug.WriteLine only emits output in builds where DEBUG is defined.
						var sslDebugInfo = new System.Text.StringBuilder();
						sslDebugInfo.AppendFormat("UseSecurity: {0}{1}", m_UseSecurity, Environment.NewLine);
						sslDebugInfo.AppendFormat("CertStoreLocation: {0}{1}", m_CertStoreLocation, Environment.NewLine);
						sslDebugInfo.AppendFormat("CertStoreName: {0}{1}", m_CertStoreName, Environment.NewLine);
						sslDebugInfo.AppendFormat("CertSearchType: {0}{1}", m_CertSearchType, Environment.NewLine);
						sslDebugInfo.AppendFormat("CertSearchValue: {0}{1}", m_CertSearchValue, Environment.NewLine);
						System.Diagnostics.Debug.WriteLine(sslDebugInfo.ToString());
					}
				}
				catch
				{
					m_UseSecurity = false;
				}

				#endregion
				#region Hosting Configuration

				// On a 4-core machine this asks for 32 worker threads and 64 I/O completion
				// threads before the pool starts throttling thread creation.
				ThreadPool.SetMinThreads(Environment.ProcessorCount * 8, Environment.ProcessorCount * 16);

				var xmlQuotasBinding = new XmlDictionaryReaderQuotas();
				xmlQuotasBinding.MaxStringContentLength = MAXRECEIVEDMESSAGESIZE_MEGABYTES * 1024 * 1024;
				xmlQuotasBinding.MaxArrayLength = Int32.MaxValue;
				xmlQuotasBinding.MaxDepth = Int32.MaxValue;

				#region HTTP Binding

				string httpServicePrefix = string.Empty;
				if (m_UseSecurity == false)
					httpServicePrefix = string.Format("http://{0}:{1}/AMTS/", "0.0.0.0", m_HTTPServicePort);
				else
					httpServicePrefix = string.Format("https://{0}:{1}/AMTS/", "0.0.0.0", (m_HTTPServicePort + SSL_OFFSET));

				Uri httpSvcUri = new Uri(httpServicePrefix);
				string msg = string.Format("Service is bound to:    {0}", httpServicePrefix);
				StringManager.GuardedWriteToEventLog(m_EventLogSourceName, msg, EventLogEntryType.Information);

				// The ServiceHost overload that takes an object hosts that one instance for every
				// call.
				m_HTTPServiceHost = new ServiceHost(m_ServiceInstance, new Uri[] { httpSvcUri });

				//	Create a base binding
				BasicHttpBinding httpBinding = new BasicHttpBinding();
				httpBinding.MaxReceivedMessageSize = MAXRECEIVEDMESSAGESIZE_MEGABYTES * 1024 * 1024;
				// The TimeSpan arguments are days, hours, minutes, seconds and milliseconds, so
				// this is 24 days.
				httpBinding.ReceiveTimeout = new TimeSpan(24, 0, 0, 0, 0);
				httpBinding.ReaderQuotas = xmlQuotasBinding;
				httpBinding.MaxBufferPoolSize = Int32.MaxValue;
				httpBinding.MaxBufferSize = Int32.MaxValue;
				// This replaces the 100 MB value set above, so the effective limit is
				// Int32.MaxValue. String content is still capped by the reader quotas.
				httpBinding.MaxReceivedMessageSize = Int32.MaxValue;

				if (m_UseSecurity == false)
				{
					httpBinding.Security.Mode = BasicHttpSecurityMode.None;
					httpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
				}
				else
				{
					// Transport mode pairs with the https prefix chosen above, and clients are not
					// asked for credentials.
					httpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
					httpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
				}
				// An empty relative address puts the endpoint at the base URI itself.
				m_HTTPServiceHost.AddServiceEndpoint(typeof(IAMTSHTTPServiceContract), httpBinding, "");

				//	Build the certificate, should it be requested
				if (m_UseSecurity == true)
					m_HTTPServiceHost.Credentials.ServiceCertificate.SetCertificate(m_CertStoreLocation, m_CertStoreName, m_CertSearchType, m_CertSearchValue);

				#region Additional Bindings

				// Metadata is published over GET on whichever scheme the base address uses.
				ServiceMetadataBehavior behavior = new ServiceMetadataBehavior();
				if (m_UseSecurity == false)
					behavior.HttpGetEnabled = true;
				else
					behavior.HttpsGetEnabled = true;
				m_HTTPServiceHost.Description.Behaviors.Add(behavior);

				#endregion

				#region Behaviors Configuration

				ServiceDebugBehavior debugBehavior = null;
				debugBehavior = m_HTTPServiceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
				if (debugBehavior == null)
				{
					debugBehavior = new ServiceDebugBehavior();
					m_HTTPServiceHost.Description.Behaviors.Add(debugBehavior);
				}
				// Exception details are returned to clients inside faults.
				debugBehavior.IncludeExceptionDetailInFaults = true;


				// Sets MaxItemsInObjectGraph through reflection on every behavior that exposes a
				// property of that name. A failure on one behavior is swallowed so the rest are
				// still processed.
				foreach (IServiceBehavior behave in m_HTTPServiceHost.Description.Behaviors)
				{
					try
					{
						PropertyInfo val = behave.GetType().GetProperty("MaxItemsInObjectGraph");
						if (val != null)
						{
							val.SetValue(behave, Int32.MaxValue, null);
						}
					}
					catch { }
				}


				ServiceThrottlingBehavior throttleBehavior = null;
				throttleBehavior = m_HTTPServiceHost.Description.Behaviors.Find<ServiceThrottlingBehavior>();
				if (throttleBehavior == null)
				{
					throttleBehavior = new ServiceThrottlingBehavior();
					m_HTTPServiceHost.Description.Behaviors.Add(throttleBehavior);
				}
				
				// An existing throttling behavior is reused rather than duplicated, and these
				// limits then overwrite its values.
				throttleBehavior.MaxConcurrentSessions = 2000;
				throttleBehavior.MaxConcurrentInstances = 2000;
				throttleBehavior.MaxConcurrentCalls = 1000;

				#endregion

				#endregion

				#endregion
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		#endregion
	}
}
