/*
 * User account kinds. NormalUser is the default value 0.
 */
namespace Ixdevia.Enterprise.OnlinePatch
{
	public enum UserAccountType
	{
		NormalUser,
		AdminUser,
		SystemUser,
		Unknown
	}
}
