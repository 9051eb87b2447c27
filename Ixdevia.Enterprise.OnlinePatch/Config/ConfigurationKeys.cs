/*
 * Central string constants for the configuration store: bare key names, full "Configuration/…"
 * paths built from them, and default values kept as text. It also holds the product list, which
 * takes every SupportedProduct value except SENTINEL. VersionDetails names the per-version package
 * keys that OlpConfig clears and clones as a group. The nested Package and Product classes name
 * keys stored under a product, with or without a version-type segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.Config
{
    public static class ConfigurationKeys
    {
        public const string AutoDownload = @"AutoDownload";
        public const string AutoInstall = @"AutoInstall";
        public const string AvailableVersion = @"AvailableVersion";
        public const string BitsJobId = @"BitsJobId";
        public const string Configuration = @"Configuration";
        public const string DownloadStartTime = @"DownloadStartTime";
        public const string DownloadedVersion = @"DownloadedVersion";
        public const string InstallStartTime = @"InstallStartTime";
        public const string LastUpdateCheckTimestamp = @"LastUpdateCheckTimestamp";
        public const string NeverCheckUpgrade = @"NeverCheckUpgrade";
        public const string NextDownloadStartTime = @"NextDownloadStartTime";
        public const string NextInstallStartTime = @"NextInstallStartTime";
        public const string ProductDetails = @"ProductDetails";
        public const string ServerRediscoveryPeriodDays = @"ServerRediscoveryPeriodDays";
        public const string ServerTerminalName = @"ServerTerminalName";
        public const string ServiceMode = @"ServiceMode";
        public const string ServiceStatus = @"ServiceStatus";
        public const string ShutdownGracePeriodMinutes = @"ShutdownGracePeriodMinutes";
        public const string SiteOverwriteSettings = @"SiteOverwriteSettings";
        public const string TerminalRollout = @"TerminalRollout";
        public const string UpdateCheckTime = @"UpdateCheckTime";

        // key paths
        public const string BitsJobIdPath = @"Configuration/BitsJobId";
        /// <summary>
        /// Each path is "Configuration/" followed by the matching bare key name above, so renaming
        /// a key means changing both constants.
        /// </summary>
        public const string UpdateCheckTimePath = @"Configuration/UpdateCheckTime";
        public const string DownloadStartTimePath = @"Configuration/DownloadStartTime";
        public const string InstallStartTimePath = @"Configuration/InstallStartTime";
        public const string NextDownloadStartTimePath = @"Configuration/NextDownloadStartTime";
        public const string AutoDownloadPath = @"Configuration/AutoDownload";
        public const string AutoInstallPath = @"Configuration/AutoInstall";
        public const string NeverCheckUpgradePath = @"Configuration/NeverCheckUpgrade";
        public const string ServerRediscoveryPeriodDaysPath = @"Configuration/ServerRediscoveryPeriodDays";
        public const string ProductDetailsPath = @"Configuration/ProductDetails";
        public const string LastUpdateCheckTimestampPath = @"Configuration/LastUpdateCheckTimestamp";
        public const string TerminalRolloutPath = @"Configuration/TerminalRollout";
        public const string SiteOverwriteSettingsPath = @"Configuration/SiteOverwriteSettings";
        public const string NextInstallStartTimePath = @"Configuration/NextInstallStartTime";
        public const string ShutdownGracePeriodMinutesPath = @"Configuration/ShutdownGracePeriodMinutes";
        public const string ServiceStatusPath = @"Configuration/ServiceStatus";
        public const string ServiceModePath = @"Configuration/ServiceMode";
        public const string ServerTerminalNamePath = @"Configuration/ServerTerminalName";

        // default values
        public const string DefaultUpdateCheckTime = @"15:00:00";
        public const string DefaultDownloadStartTime = @"16:00:00";
        public const string DefaultInstallStartTime = @"17:00:00";
        /// <summary>
        /// OlpConfig reads an empty stored timestamp back as null, meaning no check has been
        /// recorded.
        /// </summary>
        public const string DefaultLastUpdateCheckTimestamp = @"";
        /// <summary>
        /// Boolean defaults are text, and OlpConfig turns them into bools by comparing against
        /// BoolTrueValueString. "true" gives true, while any other text, including "True", gives
        /// false.
        /// </summary>
        public const string DefaultAutoDownload = @"true";
        public const string DefaultAutoInstall = @"false";
        public const string DefaultNeverCheckUpgrade = @"false";
        public const string DefaultTerminalRollout = @"true";
        public const string DefaultSiteOverwriteSettings = @"true";
        /// <summary>
        /// The integer defaults are passed straight to the provider's typed Read as fallbacks.
        /// </summary>
        public const int DefaultServerRediscoveryPeriodDays = 5;
        public const int DefaultShutdownGracePeriodMinutes = 3;
        /// <summary>
        /// Both status and mode defaults must exactly match member names of
        /// UpgraderApplicationStatus and Mode, because OlpConfig converts them with a
        /// case-sensitive Enum.Parse.
        /// </summary>
        public const string DefaultServiceStatus = @"Normal";
        public const string DefaultServiceMode = @"Unknown";

        public const int MessageDelayMinutes = 120;

        /// <summary>
        /// These are the only texts compared against when a string default is turned into a bool.
        /// </summary>
        public const string BoolFalseValueString = @"false";
        public const string BoolTrueValueString = @"true";

        // all products supported by this application
        public static readonly IList<SupportedProduct> Products =
            Enum.GetValues(typeof(SupportedProduct))
                .Cast<SupportedProduct>()
                .Where(x => x != SupportedProduct.SENTINEL)
                .ToList();

        // VersionTypes = UpgradePackageVersionType
        public static readonly string[] VersionTypes =
            new[]
            {
                @"AvailableVersion",
                @"DownloadedVersion",
            };

        /// <summary>
        /// Holds thirteen names. ClearProductVersionDetails and CloneProductVersionDetails walk
        /// exactly this list, so Package.InstallTimeOverride, which is absent here, is neither
        /// cleared nor cloned.
        /// </summary>
        public static readonly IList<string> VersionDetails =
            new[]
            {
                @"ProductVersion",
                @"PackageFileName",
                @"PatchDetailsId",
                @"PatchType",
                @"PatchName",
                @"PackageFileSize",
                @"PackageFileLocation",
                @"FileChecksum",
                @"ReleaseNotes",
                @"PatchStatus",
                @"SunsetDateTime",
                @"CommandLineArgs",
                @"SerialNumber",
            };

        /// <summary>
        /// Key names stored below a product and a version type, in the form
        /// "Configuration/ProductDetails/{product}/{versionType}/{key}".
        /// </summary>
        public static class Package
        {
            public const string CommandLineArgs = @"CommandLineArgs";
            public const string FileChecksum = @"FileChecksum";
            public const string PackageFileLocation = @"PackageFileLocation";
            public const string PackageFileName = @"PackageFileName";
            public const string PackageFileSize = @"PackageFileSize";
            public const string PatchDetailsId = @"PatchDetailsId";
            public const string PatchName = @"PatchName";
            public const string PatchStatus = @"PatchStatus";
            public const string PatchType = @"PatchType";
            public const string ProductVersion = @"ProductVersion";
            public const string ReleaseNotes = @"ReleaseNotes";
            public const string SerialNumber = @"SerialNumber";
            public const string SunsetDateTime = @"SunsetDateTime";
            public const string InstallTimeOverride = @"InstallTimeOverride";
        }

        public static class Product
        {
            public const string InstallationInProgress = @"InstallationInProgress";
            public const string IsRolloutActiveName = @"IsRolloutActive";
            public const string LastDiscardedVersion = @"LastDiscardedVersion";
            public const string LastInstallAttemptTime = @"LastInstallAttemptTime";
            public const string CommandLineArgsForClient = @"CommandLineArgsForClient";
            public const string FileChecksumForClient = @"FileChecksumForClient";
            public const string PatchDetailsIdForClient = @"PatchDetailsIdForClient";
            public const string PatchTypeForClient = @"PatchTypeForClient";
            public const string ProductPackageNameForClient = @"ProductPackageNameForClient";
            public const string ProductVersionForClient = @"ProductVersionForClient";
        }
    }
}
