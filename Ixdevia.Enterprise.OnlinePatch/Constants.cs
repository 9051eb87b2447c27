/*
 * Collects the names, filenames and data paths shared by the online patch components, plus helpers
 * that find sibling install folders from the registry's install path. Static readonly fields are
 * initialized in the order they are written, so each derived path must stay below the fields it
 * combines. The data folder tree starts at the machine-wide CommonApplicationData folder, with
 * logs, patch data and job files beneath it.
 */
using System;
using System.IO;
using System.Text;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;

namespace Ixdevia.Enterprise.OnlinePatch
{
    public static class Constants
    {
        // OnlinePatch Constants
        public const string PortNumber = "8585";

        // All Applications - Config File Locations
        public const string UpgradeServiceLogFilename = @"UpgradeService.log";
        public const string UpgradeWorkerLogFilename = @"UpgradeWorker.log";
        public const string NotifierLogFilename = @"TrayNotification.log";
        public const string WatchdogLogFilename = @"WatchDog.log";
        public const string InstallerLogFilename = @"PatchInstall.log";
        public const string DbUpgraderLogFilename = @"DBUpgrade.log";
        public const string ErrorToIxdeviaServerFilename = @"ErrorToIxdeviaServer.log";
        public const string ConfigurationFilename = @"Configuration.xml";
        public const string InstallationLogFilename = @"InstallationLogs.xml";

        // OlpUpgradeService - Application Service Name, Exe Name

        public const string OldUpgradeServiceName = "Ixdevia Online Upgrader";
        public const string UpgradeServiceName = "Ixdevia Online Upgrader Service";
        public const string UpgradeServiceAppName = @"UpgradeService.exe";

        // UpgradeWorker - Exe Name

        public const string UpgradeWorkerExeName = @"UpgradeWorker.exe";

        // Tray Notifier - Process Name

		public const string NotifierProcessName = @"NotifierApplication.exe";
		/// <summary>
		/// Removes the extension, giving the bare name NotifierApplication.
		/// </summary>
		public static readonly string NotifierAppName = Path.GetFileNameWithoutExtension(NotifierProcessName);

		public const string OnlineMarketingProcessName = @"POSOnlineMarketing.exe";
		/// <summary>
		/// Removes the extension in the same way, giving POSOnlineMarketing.
		/// </summary>
		public static readonly string OnlineMarketingAppName = Path.GetFileNameWithoutExtension(OnlineMarketingProcessName);


        // Online Patch Watchdog - Process Name

        public const string WatchdogProcessName = @"IxdeviaWatchdogApplication.exe";

        // Online Patch Product Code

        public static readonly Guid LegacyProductCode = new Guid("E52565FC-7882-401F-AC8B-1843B8A174CB");
        /// <summary>
        /// Must come after LegacyProductCode, which would otherwise still be the empty Guid when
        /// this runs.
        /// </summary>
        public static readonly string LegacyProductCodeReversed = ReverseGuid(LegacyProductCode);
        
        // Paths

        public static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static readonly string IxdeviaDataPath = Path.Combine(AppData, "Ixdevia Software");
        public static readonly string LogsPath = Path.Combine(IxdeviaDataPath, "Logs");
        public static readonly string OlpDataPath = Path.Combine(IxdeviaDataPath, "OnlinePatch");
        public static readonly string ArchivedInstallerPath = Path.Combine(OlpDataPath, "ArchivedUpdates");
        public static readonly string PendingUpgradePath = Path.Combine(OlpDataPath, "PendingUpgrades");
        public static readonly string TempExtractPath = Path.Combine(OlpDataPath, "tempExtracted");
        public static readonly string UpgradeWorkerPath = Path.Combine(OlpDataPath, "TempUpgradeWorker");

        // Datafiles

        public static readonly string BitsJobInformationFilePath = Path.Combine(OlpDataPath, "BitsJobInformation.xml");
        public static readonly string ConfigurationFilePath = Path.Combine(OlpDataPath, ConfigurationFilename);
        public static readonly string InstallationLogPath = Path.Combine(OlpDataPath, InstallationLogFilename);
        public static readonly string BackupConfigurationFilePath = Path.Combine(OlpDataPath, "Configuration.Backup.xml");

        // Log Files

        public static readonly string UpgradeServiceLogPath = Path.Combine(LogsPath, UpgradeServiceLogFilename);
        public static readonly string UpgradeWorkerLogPath = Path.Combine(LogsPath, UpgradeWorkerLogFilename);
        public static readonly string InstallerLogPath = Path.Combine(LogsPath, InstallerLogFilename);
        
        // Default installation times

        public static readonly TimeSpan DefaultMandatoryPatchInstallTime = new TimeSpan(1, 0, 0);
        
        /// <summary>
        /// With an install path of C:\Apps\Product, ".." resolves to C:\Apps, giving
        /// C:\Apps\Product, C:\Apps\Online Upgrader and C:\Apps\Ixdevia Analytics Upload Agent. A
        /// null install path makes Path.Combine throw.
        /// </summary>
        public static string[] GetExePaths(IOlpRegistry registry)
        {
            string ixdeviaInstallationPath = registry.IxdeviaInstallationPath;
            string baseProgramFilesDir = Path.GetFullPath(Path.Combine(ixdeviaInstallationPath, ".."));
            return new[] { ixdeviaInstallationPath, Path.Combine(baseProgramFilesDir, "Online Upgrader"), Path.Combine(baseProgramFilesDir, "Ixdevia Analytics Upload Agent") };
        }
        /// <summary>
        /// Uses the same parent folder as GetExePaths, e.g. C:\Apps\Ixdevia Online Upgrader.
        /// </summary>
        public static string GetLegacyOlpDir(IOlpRegistry registry)
        {
            var ixdeviaInstallationPath = registry.IxdeviaInstallationPath;
            var baseProgramFilesDir = Path.GetFullPath(Path.Combine(ixdeviaInstallationPath, ".."));
            return Path.Combine(baseProgramFilesDir, OldUpgradeServiceName);
        }
        /// <summary>
        /// Walks the bytes in ToByteArray order, where the first three groups are stored
        /// little-endian, and writes each byte low nibble first, e.g. byte 0x4F becomes "F4". The
        /// result is always 32 uppercase hex characters.
        /// </summary>
        private static string ReverseGuid(Guid guid)
        {
            StringBuilder sb = new StringBuilder();

            foreach (byte guidByte in guid.ToByteArray())
            {
                int highNibble = (guidByte & 0xf0) >> 4;
                int lowNibble = guidByte & 0x0f;
                sb.Append("0123456789ABCDEF"[lowNibble]);
                sb.Append("0123456789ABCDEF"[highNibble]);
            }

            return sb.ToString();
        }
    }
}
