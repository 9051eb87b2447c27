/*
 * Install progress steps. UpgradeFailed is first, so it is the default value 0, not Unknown.
 */
namespace Ixdevia.Enterprise.OnlinePatch
{
	public enum InstallProgressStatus
	{
		UpgradeFailed,
		UpgradeInitialising,
		RemovePrevious,
		UpgradeApplication,
		UpgradeDatabase,
		RegisterComponent,
		StartServices,
		FinalizeUpgrade,
		UpgradeComplete,
		Normal,
		PendingRestarts,
		FailedMinimumCheck,
		PreparingToInstallSql,
		RemoveOldSqlInstance,
		InstallNewSqlInstance,
		Unknown
	}
}
