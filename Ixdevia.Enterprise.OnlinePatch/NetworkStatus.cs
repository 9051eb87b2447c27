/*
 * Names the network roles None, Server and Client. Unlike Mode, it is not a data contract.
 */
namespace Ixdevia.Enterprise.OnlinePatch
{
	public enum NetworkStatus
	{
		None,
		Server,
		Client
	}
}
