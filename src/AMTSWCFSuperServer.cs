using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Runtime.InteropServices;
using BelveNex.Constructs.v11.Licensing;
using BelveNex.Utilities.v11;
using BelveNex.Licensing;

namespace BelveNex.Communications.Server.AMTS
{
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	[Guid("6627E3D8-04F8-4DBD-A816-B4D1F9136320")]
	public class AMTSWCFSuperServer
	{
		#region Constants

		private const string	SSL_CONFIG_FILENAME = "SSL.config";

		#endregion

		#region Properties

		public IAMTS ServerImplementor
		{
			set
			{
				m_WCFServer.ServerImplementor = value;
			}
		}

		public int TCPServicePort
		{
			set
			{
				m_WCFServerHost.TCPServicePort = value;
			}
		}

		public int HTTPServicePort
		{
			set
			{
				m_WCFServerHost.HTTPServicePort = value;
			}
		}

		#endregion

		#region Datamembers

		protected AMTSWCFServer				m_WCFServer;
		protected AMTSWCFServerHost			m_WCFServerHost;
		protected Desktop.API.BelvenexServiceHost	m_AmDesktopAPIHost;
		private LicensingManagerCOMWrapper	m_LicenseManager;

		#endregion

		#region Constructors and Destructors

		/// <summary>
		///		Creates an instance of a server
		/// </summary>
		public AMTSWCFSuperServer()
		{
			m_WCFServer = new AMTSWCFServer();
			m_WCFServerHost = new AMTSWCFServerHost
			{
				ServiceInstance = m_WCFServer
			};
			// The desktop API host exists only outside BPA and with a valid OEM license.
			if (InfoManager.IsBPA == false && IsOEMLicensed())
				m_AmDesktopAPIHost = new Desktop.API.BelvenexServiceHost();
		}

		#endregion

		#region Public Methods

		/// <summary>
		///		Opens and Initializes an instance of a server
		/// </summary>
		public void Open()
		{
			if (m_WCFServerHost == null)
				throw new NullReferenceException();

			// Security starts off, and only AMTS.config.xml can turn it on during Init.
			m_WCFServerHost.UseSecurity = false;
			m_WCFServerHost.Init();

			//	Sets the host objects to the ones which we have created
			m_WCFServer.TCPServiceHost = m_WCFServerHost.TCPServiceHost;
			m_WCFServer.HTTPServiceHost = m_WCFServerHost.HTTPServiceHost;

			//	Initializes the server and binds the callbacks
			m_WCFServer.Open();

			//	Release the host objects which we are no longer responsible for
			m_WCFServerHost.ServiceInstance = null;
			// With the host dropped, Open works once per instance; a second call throws
			// NullReferenceException.
			m_WCFServerHost = null;

			// The license is queried again here rather than reusing the constructor's result.
			if (InfoManager.IsBPA == false && IsOEMLicensed())
			{
				m_AmDesktopAPIHost.ServerImplementor = m_WCFServer.ServerImplementor;
				m_AmDesktopAPIHost?.Init();
				m_AmDesktopAPIHost?.Open();
			}
		}

		/// <summary>
		///		Closes the instance of the server, and releases resources
		/// </summary>
		public void Close()
		{
			if (m_WCFServer == null)
				throw new NullReferenceException();

			// Sessions are removed before the hosts close.
			m_WCFServer.RemoveSessions();
			m_WCFServer.Close();
			m_WCFServer.TCPServiceHost = null;
			m_WCFServer.HTTPServiceHost = null;

			if (InfoManager.IsBPA == false)
				m_AmDesktopAPIHost?.Close();
		}

		#endregion

		#region Protected Methods

		/// <summary>
		///		Checks for the correct license seat
		/// </summary>
		private bool IsOEMLicensed()
		{
			if (m_LicenseManager == null)
				m_LicenseManager = new LicensingManagerCOMWrapper();

			LicenseKeyInfo licInfo;
			m_LicenseManager.GetLicenseKeyInfo(out licInfo);

			// A key counts only if it is valid, has at least one OEM seat and has not expired; the
			// expiry day itself still passes.
			return licInfo.IsKeyValid && licInfo.OEM > 0 && licInfo.ExpirationDate >= DateTime.Today;
		}

		#endregion
	}
}
