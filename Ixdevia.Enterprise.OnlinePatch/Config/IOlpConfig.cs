/*
 * Splits the global settings and the per-product settings into read-only views and read-write
 * interfaces, as IOlpConfigPackage does for the package details: the read-write interface
 * redeclares each property with new to add a setter.
 */
using System;
using System.Collections.Generic;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.Config
{
    public interface IReadOnlyOlpConfigProduct
    {
        SupportedProduct Id { get; }
        IReadOnlyOlpConfigPackage this[UpgradePackageVersionType versionType] { get; }
        IReadOnlyOlpConfigPackage Available { get; }
        IReadOnlyOlpConfigPackage Downloaded { get; }
        IReadOnlyOlpConfigPackage Client { get; }
        bool InstallationInProgress { get; }
        Version LastDiscardedVersion { get; }
        bool IsRolloutActive { get; }
        DateTime LastInstallAttemptTime { get; }
    }

    public interface IOlpConfigProduct : IReadOnlyOlpConfigProduct
    {
        new IOlpConfigPackage this[UpgradePackageVersionType versionType] { get; }
        new IOlpConfigPackage Available { get; }
        new IOlpConfigPackage Downloaded { get; }
        new IOlpConfigPackage Client { get; }
        new bool InstallationInProgress { get; set; }
        new Version LastDiscardedVersion { get; set; }
        new bool IsRolloutActive { get; set; }
        new DateTime LastInstallAttemptTime { get; set; }

        void Clear(UpgradePackageVersionType versionType);
    }

    public interface IReadOnlyOlpConfig
    {
        IEnumerable<IReadOnlyOlpConfigProduct> Products { get; }
        IReadOnlyOlpConfigProduct this[SupportedProduct product] { get; }
        IReadOnlyOlpConfigProduct Pos { get; }
        IReadOnlyOlpConfigProduct OnlineBackup { get; }
        IReadOnlyOlpConfigProduct UpgradeService { get; }

        Mode ServiceMode { get; }
        string ServerTerminalName { get; }
        bool AutoDownload { get; }
        bool AutoInstall { get; }
        Guid BitsJobId { get; }
        DateTime DownloadStartTime { get; }
        DateTime InstallStartTime { get; }
        DateTime? LastUpdateCheckTimestamp { get; }
        bool NeverCheckUpgrade { get; }
        DateTime NextDownloadStartTime { get; }
        DateTime NextInstallStartTime { get; }
        int ShutdownGracePeriodMinutes { get; }
        bool SiteOverwriteSettings { get; }
        bool TerminalRollout { get; }
        DateTime UpdateCheckTime { get; }
    }

    /// <summary>
    /// Each property here hides the read-only one; an implementation serves both.
    /// </summary>
    public interface IOlpConfig : IReadOnlyOlpConfig
    {
        new IEnumerable<IOlpConfigProduct> Products { get; }
        new IOlpConfigProduct this[SupportedProduct product] { get; }
        new IOlpConfigProduct Pos { get; }
        new IOlpConfigProduct OnlineBackup { get; }
        new IOlpConfigProduct UpgradeService { get; }

        new Mode ServiceMode { get; set; }
        new string ServerTerminalName { get; set; }
        new bool AutoDownload { get; set; }
        new bool AutoInstall { get; set; }
        new Guid BitsJobId { get; set; }
        new DateTime DownloadStartTime { get; set; }
        new DateTime InstallStartTime { get; set; }
        new DateTime? LastUpdateCheckTimestamp { get; set; }
        new bool NeverCheckUpgrade { get; set; }
        new DateTime NextDownloadStartTime { get; set; }
        new DateTime NextInstallStartTime { get; set; }
        new int ShutdownGracePeriodMinutes { get; set; }
        new bool SiteOverwriteSettings { get; set; }
        new bool TerminalRollout { get; set; }
        new DateTime UpdateCheckTime { get; set; }

        void ClearProductVersionDetails(SupportedProduct product, UpgradePackageVersionType versionType);
    }
}
