/*
 * Lists the automatic update levels: none, check, download and install.
 */
namespace Ixdevia.Enterprise.OnlinePatch
{
	public enum AutoInstallMode
	{
		None,
		AutoCheck,
		AutoDownload,
		AutoInstall
	}
}
