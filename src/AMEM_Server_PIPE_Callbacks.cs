using System;
using System.ServiceModel;

// The callback contracts of the event monitor's pipe: nothing calls back yet
namespace BelveNex.Communications.Server.AMEM
{
	public interface I_AMEM_PIPE_CallbackContract2
	{
	}

	public interface I_AMEM_PIPE_CallbackContract3
	{
	}
}
