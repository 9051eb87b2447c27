/*
 * Reads and writes product settings in the Windows registry: install directory, installer status
 * and progress, network status, database credentials and live data source, and test-mode
 * overrides. Each property opens a RegistrySettingsProvider on its key for a single read or write
 * and disposes it before returning, so nothing stays open between calls. Installed versions come
 * from an executable's product version, found through the install directory or through a Windows
 * service's ImagePath, and read via the injected IFileSystem. It also scans HKEY_USERS for
 * per-user installations of a legacy product and logs each one found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    public class OlpRegistry : IOlpRegistry
    {
        /// <summary>
        /// Value names looked up under the keys in RegistryKeys; a getter and setter that share a
        /// name address the same value.
        /// </summary>
        private const string UpgradeStatusValueName = "UpgradeStatus";
        private const string UpgradeProgressValueName = "UpgradeProgress";
        private const string LiveDataValueName = "LiveData";
        private const string DbServerValueName = "Server";
        private const string DbCatalogValueName = "Database";
        private const string TerminalUsernameValueName = "TerminalUsername";
        private const string TerminalPasswordValueName = "TerminalPassword";
        private const string NetworkStatusValueName = "Network Status";
        private const string IxdeviaValueName = "Short Cuts";
        private const string TestModeValueName = "OlpTestMode";
        private const string TestSerialValueName = "OlpTestSerial";
        private const string TestPosVersionValueName = "OlpTestPosVersion";
        private const string TestOlpVersionValueName = "OlpTestOlpVersion";
        private const string TestSabVersionValueName = "OlpTestSabVersion";
        private const string OlpAllowAnyDbDirValueName = "OlpAllowAnyDbDirectory";

        /// <summary>
        /// Used only to read product versions from executables in InstalledPosVersion and
        /// InstalledUpgradeServiceVersion.
        /// </summary>
        private readonly IFileSystem _disk;

        public OlpRegistry(IFileSystem disk)
        {
            if (disk == null)
                throw new ArgumentNullException("disk");

            this._disk = disk;
        }

        public Version InstalledPosVersion
        {
            get
            {
                try
                {
                    // The second argument is false in every getter and true in every setter and in
                    // TryCreateInstallerKey.
                    using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryDirectoriesKeyPath, false))
                    {
                        var installPath = settings.Read<string>(IxdeviaValueName);
                        // The version is taken from Ixdevia.exe inside the directory stored
                        // under the "Short Cuts" value.
                        var exe = Path.Combine(installPath, "Ixdevia.exe");
                        return this._disk.GetProductVersion(exe);
                    }
                }
                catch (FileNotFoundException)
                {
                    return new Version("0.0.0.0");
                }
                catch (Exception)
                {
                    return new Version("0.0.0.0");
                }
            }
        }

        public UpgraderApplicationStatus UpgradeStatus
        {
            get
            {
                try
                {
                    using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryInstallerKeyPath, false))
                    {
                        // The stored integer is cast straight to the enum, so an unlisted number
                        // comes back as an undefined enum value; only a failed read yields
                        // Unknown.
                        return (UpgraderApplicationStatus)settings.Read<int>(UpgradeStatusValueName);
                    }
                }
                catch (Exception)
                {
                    return UpgraderApplicationStatus.Unknown;
                }
            }

            // The setter has no catch, so a failed write reaches the caller, unlike the getter.
            set
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryInstallerKeyPath, true))
                {
                    settings.Write(UpgradeStatusValueName, (int)value);
                }
            }
        }

        public InstallProgressStatus UpgradeProgress
        {
            get
            {
                try
                {
                    using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryInstallerKeyPath, false))
                    {
                        return (InstallProgressStatus)settings.Read<int>(UpgradeProgressValueName);
                    }
                }
                catch (Exception)
                {
                    return InstallProgressStatus.Unknown;
                }
            }

            set
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryInstallerKeyPath, true))
                {
                    settings.Write(UpgradeProgressValueName, (int)value);
                }
            }
        }

        /// <summary>
        /// Unlike UpgradeStatus and UpgradeProgress, this getter has no catch, so any exception
        /// from the read reaches the caller.
        /// </summary>
        public NetworkStatus NetworkStatus
        {
            get
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryGeneralKeyPath, false))
                {
                    return (NetworkStatus)settings.Read<int>(NetworkStatusValueName);
                }
            }

            set
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryGeneralKeyPath, true))
                {
                    settings.Write(NetworkStatusValueName, (int)value);
                }
            }
        }

        public string IxdeviaInstallationPath
        {
            get
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryDirectoriesKeyPath, false))
                {
                    return settings.Read<string>(IxdeviaValueName);
                }
            }
        }

        /// <summary>
        /// Derived, not stored: the install directory plus "Data", so an install path of C:\App
        /// gives C:\App\Data.
        /// </summary>
        public string DefaultSqlDataDirectory
        {
            get
            {
                return Path.Combine(IxdeviaInstallationPath, "Data");
            }
        }

        public bool IsTestMode
        {
            get
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.IxdeviaRegistry, false))
                {
                    // Only a stored value of exactly 1 turns test mode on; a missing value
                    // defaults to 0, and any other number counts as off.
                    return settings.Read(TestModeValueName, 0) == 1;
                }
            }
        }

        public Version TestModePosVersion
        {
            get
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.IxdeviaRegistry, false))
                {
                    return new Version(settings.Read(TestPosVersionValueName, "0.0.0.0"));
                }
            }
        }

        public Version TestModeOlpVersion
        {
            get
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.IxdeviaRegistry, false))
                {
                    return new Version(settings.Read(TestOlpVersionValueName, "0.0.0.0"));
                }
            }
        }

        public Version TestModeSabVersion
        {
            get
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.IxdeviaRegistry, false))
                {
                    return new Version(settings.Read(TestSabVersionValueName, "0.0.0.0"));
                }
            }
        }

        /// <summary>
        /// The result tells only whether the key was absent beforehand: false if it was already
        /// found, otherwise true after TryCreateKey is called.
        /// </summary>
        public bool TryCreateInstallerKey()
        {
            using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryInstallerKeyPath, true))
            {
                if (settings.IsKeyFound())
                    return false;

                settings.TryCreateKey(RegistryKeys.RegistryInstallerKeyPath);
                return true;
            }
        }

        public string TestModeSerialNumber
        {
            get
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.IxdeviaRegistry, false))
                {
                    // A missing value reads as null here rather than an empty string.
                    return settings.Read<string>(TestSerialValueName, null);
                }
            }
        }

        public bool OlpAllowAnyDbDirectory
        {
            get
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.IxdeviaRegistry, false))
                {
                    // Same rule as IsTestMode: only exactly 1 enables it.
                    return settings.Read(OlpAllowAnyDbDirValueName, 0) == 1;
                }
            }
        }

        public string TerminalUsername
        {
            get
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryDatabaseKeyPath, false))
                {
                    return settings.Read<string>(TerminalUsernameValueName);
                }
            }

            set
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryDatabaseKeyPath, true))
                {
                    settings.Write(TerminalUsernameValueName, value);
                }
            }
        }

        public string TerminalPassword
        {
            get
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryDatabaseKeyPath, false))
                {
                    return settings.Read<string>(TerminalPasswordValueName);
                }
            }

            set
            {
                using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryDatabaseKeyPath, true))
                {
                    settings.Write(TerminalPasswordValueName, value);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the service key is absent; otherwise reads the service's
        /// ImagePath, strips quoting and expands environment variables.
        /// </summary>
        public string GetExecutablePathForService(string serviceName)
        {
            var path = "SYSTEM\\CurrentControlSet\\Services\\" + serviceName;
            var key = Registry.LocalMachine.OpenSubKey(path);
            if (key == null)
            {
                return string.Empty;
            }

            var imagePath = key.GetValue("ImagePath").ToString();
            key.Close();
            // A quoted value keeps only the text inside the first pair of quotes, so
            // "%ProgramFiles%\Svc\svc.exe" /run becomes %ProgramFiles%\Svc\svc.exe before
            // expansion; an unquoted value is kept whole, arguments included.
            if (imagePath.StartsWith("\""))
            {
                imagePath = Regex.Match(imagePath, "\"([^\"]+)\"").Groups[1].Value;
            }

            return Environment.ExpandEnvironmentVariables(imagePath);
        }

        /// <summary>
        /// Looks the service up under its current name first and then under the older name; if
        /// neither key exists, or any step throws, the version is 0.0.0.0.
        /// </summary>
        public Version InstalledUpgradeServiceVersion
        {
            get
            {
                try
                {
                    var path = GetExecutablePathForService(Constants.UpgradeServiceName);
                    if (string.IsNullOrEmpty(path))
                    {
                        // hack for backwards compatibility
                        path = GetExecutablePathForService(Constants.OldUpgradeServiceName);
                    }

                    if (string.IsNullOrEmpty(path))
                    {
                        return new Version("0.0.0.0");
                    }

                    return this._disk.GetProductVersion(path);
                }
                catch (Exception)
                {
                    return new Version("0.0.0.0");
                }
            }
        }

        /// <summary>
        /// Two-step lookup: the LiveData value names a subkey under the database key, and that
        /// subkey holds the Server and Database values; LiveData = "Main" reads both from
        /// RegistryDatabaseKeyPath + "\Main".
        /// </summary>
        public DataSource LiveDataSource
        {
            get
            {
                string liveDataKey;
                using (var settings = new RegistrySettingsProvider(RegistryKeys.RegistryDatabaseKeyPath, false))
                {
                    liveDataKey = settings.Read<string>(LiveDataValueName);
                }
                var dataSourcePath = RegistryKeys.RegistryDatabaseKeyPath + "\\" + liveDataKey;

                using (var dataSourceSettings = new RegistrySettingsProvider(dataSourcePath, false))
                {
                    return new DataSource(dataSourceSettings.Read<string>(DbServerValueName), dataSourceSettings.Read<string>(DbCatalogValueName));
                }
            }
        }

        /// <summary>
        /// Treats each subkey name from NativeMethods.HKU.EnumKeys as a user SID and returns those
        /// with the legacy product entry, in enumeration order; an empty list means none were
        /// found.
        /// </summary>
        public List<string> FindLegacyInstallations()
        {
            var installs = new List<string>();
            var users = NativeMethods.HKU.EnumKeys("");
            foreach (var user in users)
            {
                if (user != ".DEFAULT" && CheckIfInstalled(user))
                {
                    installs.Add(user);
                }
            }
            return installs;
        }

        private static bool CheckIfInstalled(string sid)
        {
            // Looks in the per-user Windows Installer Products key under the given SID for the
            // legacy product's entry.
            var key = sid + @"\SOFTWARE\Microsoft\Installer\Products\" + Constants.LegacyProductCodeReversed;
            if (!NativeMethods.HKU.KeyExists(key))
            {
                return false;
            }

            // Version and package code are read only for the log line; the result depends only on
            // the key existing.
            var ver = NativeMethods.HKU.ReadDword(key, "Version");
            var pkg = NativeMethods.HKU.ReadString(key, "PackageCode");

            // Major comes from the top byte, minor from the next byte and build from the low 16
            // bits, so 0x01020003 gives 1.2.3.0.
            var major = (int)((ver & 0xFF000000) >> 24);
            var minor = (int)((ver & 0xFF0000) >> 16);
            var build = (int)(ver & 0xFFFF);
            var v = new Version(major, minor, build, 0);

            Log.Info("Found legacy OLP for user with SID {0} in HKU, version {1}, package code {2}", sid, v.ToString(), pkg);

            return true;
        }

        /// <summary>
        /// Static so the static CheckIfInstalled can log; one tracer serves every instance.
        /// </summary>
        private static readonly ITracer Log = new OnlinePatchTrace("Registry", "Registry");
    }
}
