/*
 * Holds one client session of the AMTS server: a new identifier is made at construction, and the
 * WCF operation context, channel and client IP address are filled in afterwards through the
 * setters. Nothing here checks or links these values, so Context and Channel stay null and
 * ClientIP stays empty until set.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;

namespace BelveNex.Communications.Server.AMTS
{
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	[Guid("4682BF20-82BA-44F7-976E-892F8F00E088")]
	public class AMTSSession
	{
		#region Properties

		public string SessionID
		{
			get { return m_SessionID; }
			set { m_SessionID = value; }
		}

		public System.ServiceModel.OperationContext Context
		{
			get { return m_Context; }
			set { m_Context = value; }
		}

		public System.ServiceModel.IContextChannel Channel
		{
			get { return m_Channel; }
			set { m_Channel = value; }
		}

		public string ClientIP
		{
			get { return m_ClientIP; }
			set { m_ClientIP = value; }
		}

		#endregion

		#region Members

		private string                        m_SessionID = string.Empty;
		private System.ServiceModel.OperationContext  m_Context   = null;
		private System.ServiceModel.IContextChannel   m_Channel   = null;
		private string                        m_ClientIP  = string.Empty;

		#endregion

		#region Constructors

		public AMTSSession()
		{
			// Guid.ToString() gives the 36-character hyphenated form, so the ID is 38 characters
			// with its braces, shaped like {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}.
			m_SessionID = "{" + Guid.NewGuid().ToString() + "}";
		}

		#endregion
	}
}
