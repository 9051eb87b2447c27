/*
 * Creates processes, optionally in a given user session or as admin in that session. It also looks
 * up processes by id, name or parent, looks up services, and reads process owners.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
	public interface IProcessController
	{
		IProcess Create(ProcessStartInfo startInfo);
		IProcess CreateProcessForUser(ProcessStartInfo startInfo, ISessionInfo session);
		IProcess CreateProcessForUserAsAdmin(ProcessStartInfo startInfo, ISessionInfo session);

		IProcess GetCurrentProcess();
		IProcess GetProcessById(int processId);
		IService GetServiceByName(string serviceName);
		IProcess[] GetProcessesByName(string exeName);
		List<ProcessParentInfo> GetProcessesWithParents();
		IEnumerable<IProcess> GetChildren(IProcess parent);
	    List<string> GetProcessOwners(string processName);
	    string GetProcessOwner(int processId);
	}
}
