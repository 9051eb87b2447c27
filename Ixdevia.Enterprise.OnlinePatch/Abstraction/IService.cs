/*
 * Service wrapper with start, stop, refresh and status, and it is disposable.
 */
using System;
using System.ServiceProcess;
namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{

	public interface IService : IDisposable
	{
		void Start();
		void Stop();
		void Refresh();
		ServiceControllerStatus Status { get; }
	}
}
