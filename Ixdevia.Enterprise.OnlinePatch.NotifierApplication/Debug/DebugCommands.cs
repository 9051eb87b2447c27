/*
 * Formats notifier state, system settings and per-product configuration as text lines on a debug
 * console output. PrintGeneralInfo and PrintConfig take (output, getter, state), the same shape as
 * the ad hoc command handler delegate with INotifierState as the state, so they can be attached as
 * command handlers; neither reads the getter. Optional values go through the AppendIfSet
 * overloads, which print a "name: value" line only when the value differs from its empty or
 * default form, so unset fields drop out of the listing.
 */
namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    using System;
    using Application;
    using Config;

    public static class DebugCommands
    {
        public static void PrintGeneralInfo(IConsoleOutput output, ParameterGetter getter, INotifierState state)
        {
            // Every field here is printed unconditionally; DownloadedBytes and TotalBytes form one
            // "x/y" pair, e.g. 512/2048, and the exe version is followed by its revision in
            // parentheses.
            output.WriteLine("AppStatus: {0}\r\nProduct: {1}\r\nClients: {2}\r\nInfo: {3}\r\nDownloaded: {4}/{5}\r\nOLP Version: {6} ({7}) \r\n"
                              , state.ApplicationStatus
                              , state.ProductToUpgrade
                              , state.ConnectedClients
                              , state.CurrentUpgradeProgress
                              , state.DownloadedBytes, state.TotalBytes
                              , VersionUtil.GetExeVersion(), VersionUtil.GetExeRevision());
        }

        /// <summary>
        /// Unlike the handler-shaped printers, this one is given the settings object directly by
        /// its caller.
        /// </summary>
        public static void PrintSettings(IConsoleOutput output, IOlpSystemSettings settings)
        {
            output.WriteLine("Settings:");
            // The booleans are turned into "True" or "False" text before the call, so these two
            // lines always print.
            AppendIfSet(output, "IsHos", settings.IsHosControlledSite.ToString());
            AppendIfSet(output, "IsSecurityEnabled", settings.IsSecurityEnabled.ToString());
            // Substituting "(null)" makes a null setting print visibly instead of being skipped by
            // the string overload, which then skips only empty strings.
            AppendIfSet(output, "IxdeviaDomain", settings.GeneralIxdeviaDomain ?? "(null)");
            AppendIfSet(output, "UpgradeMasterMachine", settings.UpgradeMasterMachineName ?? "(null)");
            AppendIfSet(output, "Serial", settings.SerialNumber ?? "(null)");
            AppendIfSet(output, "ChallengeCode", settings.ChallengeCode ?? "(null)");
            AppendIfSet(output, "ServerHeartbeat", settings.ServerHeartbeatTime ?? "(null)");
            // Which AppendIfSet overload runs, and so which value counts as unset, follows from
            // the static type of this property.
            AppendIfSet(output, "ConfigFileUpdatedTime", settings.ConfigurationFileUpdatedDateTime);
        }

        public static void PrintConfig(IConsoleOutput output, ParameterGetter getter, INotifierState state)
        {
            var config = state.ReadOnlyConfig;

            // The five flags are always printed as one block; the values after it are optional and
            // appear only when set.
            output.WriteLine("Config:\r\n" +
                "    AutoDownload          : {0}\r\n" +
                "    AutoInstall           : {1}\r\n" +
                "    NeverCheckUpgrade     : {2}\r\n" +
                "    SiteOverwriteSettings : {3}\r\n" +
                "    TerminalRollout       : {4}",
                config.AutoDownload, config.AutoInstall, config.NeverCheckUpgrade, config.SiteOverwriteSettings, config.TerminalRollout);

            AppendIfSet(output, "    ShutdownGracePeriodMinutes : ", config.ShutdownGracePeriodMinutes);
            AppendIfSet(output, "    DownloadStartTime          : ", config.DownloadStartTime);
            AppendIfSet(output, "    InstallStartTime           : ", config.InstallStartTime);
            AppendIfSet(output, "    LastUpdateCheckTimestamp   : ", config.LastUpdateCheckTimestamp);
            AppendIfSet(output, "    NextDownloadStartTime      : ", config.NextDownloadStartTime);
            AppendIfSet(output, "    NextInstallStartTime       : ", config.NextInstallStartTime);
            AppendIfSet(output, "    UpdateCheckTime            : ", config.UpdateCheckTime);
        }

        public static void AppendProdInfo(IConsoleOutput output, INotifierState state, SupportedProduct product)
        {
            // The read-only config is indexed by product, and that product entry is indexed again
            // by version type below, giving one package view each for the available, downloaded
            // and client versions.
            var config = state.ReadOnlyConfig[product];

            output.WriteLine("{0} Config:", product);
            // These two values print even when unset, unlike the AppendIfSet lines that follow.
            output.WriteLine("    InstallationInProgress: {0}", config.InstallationInProgress);
            output.WriteLine("    LastInstallAttemptTime: {0}", config.LastInstallAttemptTime);
            AppendIfSet(output, "    LastDiscardedVersion", config.LastDiscardedVersion);

            output.WriteLine("    Available:");
            AppendVersInfo(output, config[UpgradePackageVersionType.AvailableVersion]);

            output.WriteLine("    Downloaded:");
            AppendVersInfo(output, config[UpgradePackageVersionType.DownloadedVersion]);

            output.WriteLine("    Client:");
            AppendVersInfo(output, config[UpgradePackageVersionType.ClientVersion]);

            AppendIfSet(output, "    RolloutActive", config.IsRolloutActive.ToString());
        }

        /// <summary>
        /// Prints one package's fields at a deeper indent than the version heading written just
        /// before the call.
        /// </summary>
        private static void AppendVersInfo(IConsoleOutput output, IReadOnlyOlpConfigPackage package)
        {
            AppendIfSet(output, "      CommandLineArgs     ", package.CommandLineArgs);
            AppendIfSet(output, "      FileChecksum        ", package.FileChecksum);
            AppendIfSet(output, "      PackageFileLocation ", package.PackageFileLocation);
            AppendIfSet(output, "      PackageFileName     ", package.PackageFileName);
            AppendIfSet(output, "      PackageFileSize     ", package.PackageFileSize);
            AppendIfSet(output, "      PatchDetailsId      ", package.PatchDetailsId);
            AppendIfSet(output, "      PatchName           ", package.PatchName);
            // PatchStatus is converted to text first so it goes through the string overload.
            AppendIfSet(output, "      PatchStatus         ", package.PatchStatus.ToString());
            AppendIfSet(output, "      PatchType           ", package.PatchType);
            AppendIfSet(output, "      ProductVersion      ", package.ProductVersion);
            AppendIfSet(output, "      ReleaseNotes        ", package.ReleaseNotes);
            AppendIfSet(output, "      SerialNumber        ", package.SerialNumber);
            AppendIfSet(output, "      SunsetDateTime      ", package.SunsetDateTime);
        }

        /// <summary>
        /// Null and "" are treated alike as unset.
        /// </summary>
        private static void AppendIfSet(IConsoleOutput output, string name, string value)
        {
            if (string.IsNullOrEmpty(value) == false)
            {
                output.WriteLine("{0}: {1}", name, value);
            }
        }

        private static void AppendIfSet(IConsoleOutput output, string name, DateTime value)
        {
            // DateTime.MinValue is the default value of the struct, so an unassigned date is
            // skipped.
            if (value != DateTime.MinValue)
            {
                output.WriteLine("{0}: {1}", name, value);
            }
        }

        private static void AppendIfSet(IConsoleOutput output, string name, DateTime? value)
        {
            // A nullable date prints whenever it has a value; unlike the non-nullable overload, a
            // stored MinValue would still print here.
            if (value.HasValue)
            {
                output.WriteLine("{0}: {1}", name, value.Value);
            }
        }

        private static void AppendIfSet(IConsoleOutput output, string name, Version value)
        {
            if (value != null)
            {
                output.WriteLine("{0}: {1}", name, value);
            }
        }

        private static void AppendIfSet(IConsoleOutput output, string name, long value)
        {
            // Zero counts as unset, so a size of 0 produces no line at all.
            if (value != 0)
            {
                output.WriteLine("{0}: {1}", name, value);
            }
        }

        private static void AppendIfSet(IConsoleOutput output, string name, int value)
        {
            // Same zero-means-unset rule for int values.
            if (value != 0)
            {
                output.WriteLine("{0}: {1}", name, value);
            }
        }
    }
}
