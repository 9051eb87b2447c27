/*
 * Lists the sessions on a named machine.
 */
using System.Collections.Generic;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
	public interface ISessionInfoProvider
	{
		List<ISessionInfo> GetSessionList(string machineName);
	}
}
