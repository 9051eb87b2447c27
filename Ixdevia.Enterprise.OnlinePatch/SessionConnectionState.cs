/*
 * Session connection states, ending with Unknown. Active is the default.
 */
namespace Ixdevia.Enterprise.OnlinePatch
{

	public enum SessionConnectionState
	{
		Active,
		Connected,
		ConnectQuery,
		Shadow,
		Disconnected,
		Idle,
		Listen,
		Reset,
		Down,
		Init,
		Unknown
	}
}
