/*
 * Disposable user session with id, user name and account type.
 */
using System;
namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{

	public interface ISessionInfo : IDisposable
	{
		int SessionId { get; }
		string UserName { get; }
		UserAccountType AccountType { get; }
	}
}
