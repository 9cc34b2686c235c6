using System;
using System.ServiceModel;
using System.Runtime.InteropServices;

namespace BelveNex.Communications.Server.AMTS
{
	/// <summary>
	///		The TCP face of the AMTS service: the same operations as the HTTP contract
	/// </summary>
	[ServiceContract]
	[ComVisible(true), Guid("C0CAB481-5FEB-40BA-B06C-CE66414CD32D")]
	public interface IAMTSTCPServiceContract : IAMTSHTTPServiceContract
	{
	}
}
