/*
 * Runs the upgrade service under Mono against a copy of the online service's data and talks to it
 * as the notifier does. The class fixture starts the online service once for all tests in the
 * class. Each test's constructor seeds the install registry, clears PendingUpgrades, writes a
 * configuration, starts UpgradeService.exe in console mode inside a terminal, and registers until
 * the service answers Mode.Server. Every call to the service goes through OnOwnThread, and tests
 * that change the database, the registry or the catalogue restore them in finally blocks, since
 * the fixture and database are shared across tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.BITS;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders;
using Ixdevia.Enterprise.OnlinePatch.NotifierApplication;
using Microsoft.Win32;
using Xunit;

namespace UpgradeSystem.Tests
{
    /// <summary>
    /// Starts the online upgrade service stand-in on https://update.vendor.example (port 443, the
    /// host name resolving to this machine as the README sets it up) with a copy of its data, and
    /// has Mono trust its certificate. It serves the patch at 40 bytes a second, so that a download
    /// lasts long enough to pause.
    /// </summary>
    public sealed class OnlineServiceFixture : IDisposable
    {
        private readonly Process _server;
        /// <summary>
        /// A fresh temporary folder per fixture, so tests that edit catalogue.json change only this
        /// copy; it is deleted in Dispose.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "ols-" + Guid.NewGuid().ToString("N"));

        public OnlineServiceFixture()
        {
            var root = MonoProgram.RepositoryRoot();
            var source = Path.Combine(root, "stubs", "OnlineUpgradeService", "data");
            Directory.CreateDirectory(Path.Combine(Data, "patches"));
            // Copies the three JSON files and every patch file; reports.log appears here later,
            // written by the online service.
            foreach (var file in new[] { "catalogue.json", "sites.json", "enterprise.json" })
                File.Copy(Path.Combine(source, file), Path.Combine(Data, file));
            foreach (var file in Directory.GetFiles(Path.Combine(source, "patches")))
                File.Copy(file, Path.Combine(Data, "patches", Path.GetFileName(file)));

            var dll = Path.Combine(root, "stubs", "OnlineUpgradeService", "bin", "Debug", "OnlineUpgradeServiceStandIn.dll");
            _server = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" \"{1}\" 443 update.vendor.example 40", dll, Data))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the server writes its first line of output, so no test sends a request
            // before that point.
            _server.StandardOutput.ReadLine();
            // Waits for cert-sync to finish, so the certificate is trusted before the first HTTPS
            // request.
            using (var sync = Process.Start(new ProcessStartInfo("cert-sync", "--quiet \"" + Path.Combine(Data, "standin.crt") + "\"") { UseShellExecute = false }))
                sync.WaitForExit();
        }

        public void Dispose()
        {
            // Kills the server first, so nothing is writing in the data folder when it is deleted.
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    [Collection("SQL Server")]
    public class OnlineServiceTests : IClassFixture<OnlineServiceFixture>, IDisposable
    {
        /// <summary>
        /// Writes settings straight to the database, bypassing the service: serial number and
        /// ConfigurationFileUpdatedDateTime.
        /// </summary>
        private readonly DatabaseHelper _database = new DatabaseHelper(new OlpRegistry(new FileSystem()), new OlpEnvironment(), new Clock());
        private readonly OnlineServiceFixture _online;
        private readonly SqlServerFixture _server;
        /// <summary>
        /// Replaced on every StartService, so handlers attached in one run never see events from
        /// the next.
        /// </summary>
        private ServiceCommunicator _notifier;
        private UpgradeServiceCallback _callback;
        private Process _service;

        /// <summary>
        /// A server that never checks on its schedule (so never downloads on it either), whatever
        /// the time of day: only the tests' calls act.
        /// </summary>
        private const string NoScheduledCheck = "<NeverCheckUpgrade>true</NeverCheckUpgrade>";

        /// <summary>
        /// Runs the upgrade service in console mode as the server terminal, from a fresh
        /// configuration, and talks to it through the notifier's own communicator.
        /// </summary>
        public OnlineServiceTests(OnlineServiceFixture online, SqlServerFixture server)
        {
            _server = server;
            _online = online;
            MonoProgram.SeedInstall();
            // Removes patch and partial download files from earlier tests before the service
            // starts.
            if (Directory.Exists(Constants.PendingUpgradePath))
                Directory.Delete(Constants.PendingUpgradePath, true);
            WriteConfiguration(NoScheduledCheck);
            StartService();
        }

        /// <summary>
        /// A fresh configuration with the given elements; the service fills in the rest.
        /// </summary>
        private static void WriteConfiguration(string elements)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Constants.ConfigurationFilePath));
            // Overwrites the whole file, so the service starts from only the given elements and
            // fills in the rest.
            File.WriteAllText(Constants.ConfigurationFilePath, "<Configuration>" + elements + "</Configuration>");
        }

        private void RestartWith(string configuration)
        {
            // The service is stopped before the file is rewritten, so the new configuration is
            // what it loads on start.
            StopService();
            WriteConfiguration(configuration);
            StartService();
        }

        /// <summary>
        /// Starts the service and registers as a newly started notifier does, again while the
        /// service starts.
        /// </summary>
        private void StartService()
        {
            // Registration is retried every 500 ms until the service answers Server. The assertion
            // fails on the 41st try (i = 40), about 20 seconds of sleeps; a service that is not up
            // answers Unknown.
            _callback = new UpgradeServiceCallback();
            _notifier = OnOwnThread(() => new ServiceCommunicator(_callback));
            _service = MonoProgram.Start("UpgradeService.exe", "-console", true);
            for (var i = 0; Register() != Mode.Server; i++)
            {
                Assert.True(i < 40);
                Thread.Sleep(500);
            }
        }

        private Mode Register()
        {
            return OnOwnThread(() =>
            {
                // Reconnects before every try, since a channel from a failed attempt is not
                // reused.
                _notifier.Reconnect();
                return _notifier.RegisterNotifierCallbackChannel();
            });
        }

        /// <summary>
        /// Mono leaves an ambient transaction on a thread that opens a WCF channel: the calls to
        /// the service run on threads of their own, so the test's own database calls stay plain.
        /// </summary>
        private static T OnOwnThread<T>(Func<T> call)
        {
            // Join keeps the call synchronous for the test; an exception from the call is caught
            // on the worker thread and rethrown here so xUnit sees it.
            var result = default(T);
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try { result = call(); }
                catch (Exception ex) { failure = ex; }
            });
            thread.Start();
            thread.Join();
            if (failure != null)
                throw failure;
            return result;
        }

        private string Version(UpgradePackageVersionType versionType)
        {
            // Returns "" when the service has no such version, as the cancel and refusal tests
            // assert.
            return OnOwnThread(() => _notifier.GetConfigurationValue(SupportedProduct.POS, versionType, "ProductVersion"));
        }

        private bool Download(InputSignal signal)
        {
            return OnOwnThread(() => _notifier.TryDownloadUpdates(signal, SupportedProduct.POS));
        }

        private string PatchFile
        {
            get { return Path.Combine(Constants.PendingUpgradePath, "POS-7.31.12.5.msp"); }
        }

        [Fact]
        public void TheNotifierRegistersOnceALateServiceStarts()
        {
            StopService();
            // A fresh communicator with the service stopped must get Unknown. StartService then
            // brings the service back so Dispose has one to stop.
            _notifier = OnOwnThread(() => new ServiceCommunicator(new UpgradeServiceCallback()));
            Assert.Equal(Mode.Unknown, Register());
            StartService();
        }

        /// <summary>
        /// The service announces the landed patch, and the notifier's handler reads its version
        /// from the service there and then, as NotificationManager.Show does.
        /// </summary>
        [Fact]
        public void ACheckFindsThePatchAndTheDownloadLandsWithItsChecksumVerified()
        {
            string announced = null;
            // Only InstallAvailable is handled, and the handler asks the service for the
            // downloaded version inside the callback itself.
            _callback.ShowPopup += (code, mode, product) =>
            {
                if (code == NotificationMessageCode.InstallAvailable)
                    announced = _notifier.GetConfigurationValue(product, UpgradePackageVersionType.DownloadedVersion, "ProductVersion");
            };
            Assert.True(OnOwnThread(_notifier.TryCheckForUpdatesFromIxdevia));
            Assert.Equal("7.31.12.5", Version(UpgradePackageVersionType.AvailableVersion));
            // Another product's installer whose name holds the POS name is kept.
            var other = Path.Combine(Directory.CreateDirectory(Constants.PendingUpgradePath).FullName, "POSNET-6.9.0.1.msi");
            File.WriteAllText(other, "");

            Assert.True(Download(InputSignal.NoSignal));
            MonoProgram.WaitFor(() => Version(UpgradePackageVersionType.DownloadedVersion) == "7.31.12.5");
            Assert.True(File.Exists(PatchFile));
            Assert.True(File.Exists(other));
            MonoProgram.WaitFor(() => announced != null, 10);
            Assert.Equal("7.31.12.5", announced);
            Assert.NotNull(OnOwnThread(_notifier.GetStatus));
        }

        [Fact]
        public void APausedDownloadIsKeptAndResumesToItsVerifiedEnd()
        {
            Assert.True(OnOwnThread(_notifier.TryCheckForUpdatesFromIxdevia));
            Assert.True(Download(InputSignal.NoSignal));
            // Pause is sent right after the download starts; after the sleep, the status and the
            // single BIT*.tmp partial file show it is held, not finished or deleted.
            Assert.True(Download(InputSignal.Pause));
            // Longer than the whole patch takes at the stand-in's rate.
            Thread.Sleep(3000);
            Assert.Equal(UpgraderApplicationStatus.Paused, OnOwnThread(_notifier.GetStatus).Status);
            Assert.Single(Directory.GetFiles(Constants.PendingUpgradePath, "BIT*.tmp"));

            // Resume continues to the same verified result as an uninterrupted download.
            Assert.True(Download(InputSignal.Resume));
            MonoProgram.WaitFor(() => Version(UpgradePackageVersionType.DownloadedVersion) == "7.31.12.5");
            Assert.True(File.Exists(PatchFile));
        }

        [Fact]
        public void ACancelledDownloadEndsBackInNormal()
        {
            Assert.True(OnOwnThread(_notifier.TryCheckForUpdatesFromIxdevia));
            Assert.True(Download(InputSignal.NoSignal));
            // After Cancel the status returns to Normal, the available version is cleared to "",
            // and PendingUpgrades is left empty.
            Assert.True(Download(InputSignal.Cancel));
            MonoProgram.WaitFor(() => OnOwnThread(_notifier.GetStatus).Status == UpgraderApplicationStatus.Normal);
            Assert.Equal("", Version(UpgradePackageVersionType.AvailableVersion));
            Assert.Empty(Directory.GetFiles(Constants.PendingUpgradePath));
        }

        [Fact]
        public void SettingsAreWrittenToTheConfigurationAndReadBack()
        {
            // A service on a day-before-month machine reads the notifier's invariant times as sent.
            var lang = Environment.GetEnvironmentVariable("LANG");
            // The service inherits LANG when it starts, so the variable is set only for the
            // restart and restored at once for the test process.
            Environment.SetEnvironmentVariable("LANG", "en_GB.UTF-8");
            RestartWith(NoScheduledCheck);
            Environment.SetEnvironmentVariable("LANG", lang);
            // ConfigHelper is built from the communicator's get and set methods, and its property
            // accessors run through OnOwnThread. 23:00 must come back as a 23-hour time of day.
            var config = new ConfigHelper(_notifier.GetConfigurationValue, _notifier.SetConfigurationValue);
            OnOwnThread(() => config.AutoDownload = false);
            OnOwnThread(() => config.InstallStartTime = new DateTime(2026, 1, 13, 23, 0, 0));
            Assert.False(OnOwnThread(() => config.AutoDownload));
            Assert.Equal(TimeSpan.FromHours(23), OnOwnThread(() => config.InstallStartTime).TimeOfDay);
            Assert.Contains("<AutoDownload>false</AutoDownload>", File.ReadAllText(Constants.ConfigurationFilePath));
        }

        [Fact]
        public void AWrongSerialNumberIsRefused()
        {
            // The finally block writes the serial number back, since later tests expect checks to
            // succeed.
            _database.Write("LicenseServer.SerialNumber", "999999999999");
            try
            {
                Assert.False(OnOwnThread(_notifier.TryCheckForUpdatesFromIxdevia));
                Assert.Equal("", Version(UpgradePackageVersionType.AvailableVersion));
            }
            finally
            {
                _database.Write("LicenseServer.SerialNumber", "123456789012");
            }
        }

        [Fact]
        public void AWithdrawnPatchIsDroppedInsteadOfDownloaded()
        {
            Assert.True(OnOwnThread(_notifier.TryCheckForUpdatesFromIxdevia));
            var catalogue = Path.Combine(_online.Data, "catalogue.json");
            var published = File.ReadAllText(catalogue);
            // Marks the patch Withdrawn in the served catalogue after a successful check. The
            // download is then refused and the available version dropped; the original text is
            // written back in finally.
            File.WriteAllText(catalogue, published.Replace("\"status\": \"Normal\"", "\"status\": \"Withdrawn\""));
            try
            {
                Assert.False(Download(InputSignal.NoSignal));
                Assert.Equal("", Version(UpgradePackageVersionType.AvailableVersion));
                Assert.False(File.Exists(PatchFile));
            }
            finally
            {
                File.WriteAllText(catalogue, published);
            }
        }

        [Fact]
        public void AHeadOfficeSiteTakesItsScheduleFromTheOnlineService()
        {
            // An active DataAgent process, with ConfigurationFileUpdatedDateTime five minutes old,
            // lets the check take the head-office schedule. SENTINEL then reads a 07:00 download
            // time and TerminalRollout "True". The check's own result is not asserted.
            SetDataAgent(1);
            _database.Write("OnlinePatch.ConfigurationFileUpdatedDateTime", DateTime.Now.AddMinutes(-5));
            try
            {
                OnOwnThread(_notifier.TryCheckForUpdatesFromIxdevia);
                var downloadTime = OnOwnThread(() => _notifier.GetConfigurationValue(SupportedProduct.SENTINEL, null, "DownloadStartTime"));
                Assert.Equal(TimeSpan.FromHours(7), DateTime.Parse(downloadTime, System.Globalization.CultureInfo.InvariantCulture).TimeOfDay);
                Assert.Equal("True", OnOwnThread(() => _notifier.GetConfigurationValue(SupportedProduct.SENTINEL, null, "TerminalRollout")));
            }
            finally
            {
                SetDataAgent(0);
            }
        }

        /// <summary>
        /// The downloaded POS patch (its file in PendingUpgrades), with more of the product's
        /// elements.
        /// </summary>
        private string DownloadedPatch(string productElements)
        {
            Directory.CreateDirectory(Constants.PendingUpgradePath);
            // Overwrites any earlier copy, so the patch file is in place before the returned XML
            // is put into the configuration.
            File.Copy(Path.Combine(_online.Data, "patches", "POS-7.31.12.5.msp"), PatchFile, true);
            return Terminals.DownloadedPatch(productElements);
        }

        [Fact]
        public void AnAutoInstallStartsWhenItsTimeComesOnceADayAndAFailedHandOverEndsInNormal()
        {
            // The callback events arrive on other threads, hence a concurrent queue.
            var initiated = new System.Collections.Concurrent.ConcurrentQueue<SupportedProduct>();
            // NextInstallStartTime is tomorrow, so the auto-install is not yet due when the
            // service starts.
            RestartWith(NoScheduledCheck + "<AutoInstall>true</AutoInstall><ShutdownGracePeriodMinutes>0</ShutdownGracePeriodMinutes><NextInstallStartTime>"
                + DateTime.Now.AddDays(1).ToString(CultureInfo.InvariantCulture) + "</NextInstallStartTime>" + DownloadedPatch(""));
            _callback.UpgradeInitiated += (mode, product, kickoff) => initiated.Enqueue(product);

            // A user's request is refused while the database lies outside the POS folder's Data.
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryKeys.RegistryDirectoriesKeyPath))
                key.SetValue("Short Cuts", "/var/opt/elsewhere");
            Assert.False(OnOwnThread(() => _notifier.TryInstallUpdates(SupportedProduct.POS)));
            MonoProgram.SeedInstall();

            // Three seconds without an initiated install shows that the future start time holds it
            // back.
            Thread.Sleep(3000);
            Assert.Empty(initiated);
            OnOwnThread(() =>
            {
                // A start time one minute ago makes the install due at once; the lambda returns
                // true only because OnOwnThread needs a value.
                _notifier.SetConfigurationValue(SupportedProduct.SENTINEL, null, "NextInstallStartTime", DateTime.Now.AddMinutes(-1).ToString(CultureInfo.InvariantCulture));
                return true;
            });
            MonoProgram.WaitFor(() => initiated.Contains(SupportedProduct.POS));

            // Mono shares no named semaphore with the worker, so its hand-over times out.
            var logStart = new FileInfo(Constants.UpgradeServiceLogPath).Length;
            MonoProgram.WaitFor(() => MonoProgram.ReadLog(Constants.UpgradeServiceLogPath, logStart).Contains("changed from UpgradeFailed to Normal"), 90);
            Assert.Contains("changed from UpgradeInitiated to UpgradeFailed", MonoProgram.ReadLog(Constants.UpgradeServiceLogPath, logStart));
            // After the failed hand-over, the installer's UpgradeStatus is back to 0.
            using (var key = Registry.LocalMachine.OpenSubKey(RegistryKeys.RegistryInstallerKeyPath))
                Assert.Equal(0, key.GetValue("UpgradeStatus"));
            // Still a single initiation three seconds later: the due time does not fire again the
            // same day.
            Thread.Sleep(3000);
            Assert.Single(initiated);

            // A restart within 15 minutes of an initiated install starts it again.
            logStart = new FileInfo(Constants.UpgradeServiceLogPath).Length;
            // ConfigurationFileUpdatedDateTime is set to now before the restart; the configuration
            // carries UpgradeInitiated with an install in progress, and the service starts that
            // install again.
            _database.Write("OnlinePatch.ConfigurationFileUpdatedDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture));
            RestartWith(NoScheduledCheck + "<ServiceStatus>UpgradeInitiated</ServiceStatus><ShutdownGracePeriodMinutes>0</ShutdownGracePeriodMinutes>"
                + DownloadedPatch("<InstallationInProgress>true</InstallationInProgress>"));
            MonoProgram.WaitFor(() => MonoProgram.ReadLog(Constants.UpgradeServiceLogPath, logStart).Contains("An installation for POS was about to start"));
        }

        [Fact]
        public void AFinishedInstallIsArchivedLoggedRolledOutAndReported()
        {
            // The state a finished worker leaves before it starts the service again.
            RestartWith(NoScheduledCheck + "<ServiceStatus>UpgradeInProgress</ServiceStatus>"
                + DownloadedPatch("<InstallationInProgress>true</InstallationInProgress>"));
            MonoProgram.WaitFor(() => OnOwnThread(() => _notifier.GetConfigurationValue(SupportedProduct.POS, UpgradePackageVersionType.ClientVersion, "ProductVersion")) == "7.31.12.5");
            Assert.True(File.Exists(Path.Combine(Constants.ArchivedInstallerPath, "POS-7.31.12.5.msp")));
            Assert.False(File.Exists(PatchFile));
            Assert.Contains("501", File.ReadAllText(Constants.InstallationLogPath));
            Assert.Equal("true", OnOwnThread(() => _notifier.GetConfigurationValue(SupportedProduct.POS, null, "IsRolloutActive")));

            // The server is the database machine here, and that machine's result is reported at
            // once, while a client terminal is still to install.
            var reports = Path.Combine(_online.Data, "reports.log");
            // The online service's report must carry the same 501 as PatchDetailsId and mark the
            // install successful.
            MonoProgram.WaitFor(() => File.Exists(reports) && File.ReadAllText(reports).Contains("\"PatchDetailsId\":\"501\""));
            Assert.Contains("\"IsInstallationSuccessful\":\"true\"", File.ReadAllText(reports));
        }

        /// <summary>
        /// The site is head-office controlled while the Data Agent communication process is active.
        /// </summary>
        private void SetDataAgent(int active)
        {
            using (var admin = _server.OpenAdmin())
            {
                // Sets DataAgent's IsActive through a query parameter on an admin connection.
                var command = new System.Data.SqlClient.SqlCommand("update CommunicationProcess set IsActive = @active where ProcessName = 'DataAgent'", admin);
                command.Parameters.AddWithValue("active", active);
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // Stops the service started by the constructor or the last RestartWith, so the next
            // test can start its own.
            StopService();
        }

        private void StopService()
        {
            // A "q" keystroke sent through the script terminal ends console mode; if the service
            // has not exited within 30 seconds it is killed.
            _service.StandardInput.Write("q");
            _service.StandardInput.Flush();
            if (!_service.WaitForExit(30000))
                _service.Kill();
        }
    }
}
