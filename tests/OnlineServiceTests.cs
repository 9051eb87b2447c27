using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.BITS;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders;
using System.ServiceModel;
using Xunit;

namespace UpgradeSystem.Tests
{
    /// <summary>
    /// Starts the online upgrade service stand-in on https://update.vendor.example (port 443, the
    /// host name resolving to this machine as the README sets it up) with a copy of its data, and
    /// has Mono trust its certificate.
    /// </summary>
    public sealed class OnlineServiceFixture : IDisposable
    {
        private readonly Process _server;
        public readonly string Data = Path.Combine(Path.GetTempPath(), "ols-" + Guid.NewGuid().ToString("N"));

        public OnlineServiceFixture()
        {
            var root = MonoProgram.RepositoryRoot();
            var source = Path.Combine(root, "stubs", "OnlineUpgradeService", "data");
            Directory.CreateDirectory(Path.Combine(Data, "patches"));
            foreach (var file in new[] { "catalogue.json", "sites.json", "enterprise.json" })
                File.Copy(Path.Combine(source, file), Path.Combine(Data, file));
            foreach (var file in Directory.GetFiles(Path.Combine(source, "patches")))
                File.Copy(file, Path.Combine(Data, "patches", Path.GetFileName(file)));

            var dll = Path.Combine(root, "stubs", "OnlineUpgradeService", "bin", "Debug", "OnlineUpgradeServiceStandIn.dll");
            _server = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" \"{1}\" 443 update.vendor.example", dll, Data))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _server.StandardOutput.ReadLine();
            using (var sync = Process.Start(new ProcessStartInfo("cert-sync", "--quiet \"" + Path.Combine(Data, "standin.crt") + "\"") { UseShellExecute = false }))
                sync.WaitForExit();
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    [Collection("SQL Server")]
    public class OnlineServiceTests : IClassFixture<OnlineServiceFixture>, IDisposable
    {
        private readonly DatabaseHelper _database = new DatabaseHelper(new OlpRegistry(new FileSystem()), new OlpEnvironment(), new Clock());
        private readonly OnlineServiceFixture _online;
        private readonly SqlServerFixture _server;
        private readonly Process _service;
        private readonly INotifierServer _notifier;

        /// <summary>
        /// Runs the upgrade service in console mode as the server terminal, from a fresh
        /// configuration, and talks to it as the notifier does.
        /// </summary>
        public OnlineServiceTests(OnlineServiceFixture online, SqlServerFixture server)
        {
            _server = server;
            _online = online;
            MonoProgram.SeedInstall();
            File.Delete(Constants.ConfigurationFilePath);
            if (Directory.Exists(Constants.PendingUpgradePath))
                Directory.Delete(Constants.PendingUpgradePath, true);
            _service = MonoProgram.Start("UpgradeService.exe", "-console", true);
            // Mono leaves an ambient transaction on a thread that opens a WCF channel: the calls to
            // the service run on threads of their own, so the test's own database calls stay plain.
            var factory = new DuplexChannelFactory<INotifierServer>(new InstanceContext(new Ixdevia.Enterprise.OnlinePatch.NotifierApplication.UpgradeServiceCallback()),
                new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:8586/NotifierServer");
            for (var i = 0; _notifier == null; i++)
            {
                try
                {
                    var channel = OnOwnThread(factory.CreateChannel);
                    Assert.Equal(Mode.Server, OnOwnThread(channel.RegisterNotifierCallbackChannel));
                    _notifier = channel;
                }
                catch (Exception) when (i < 40)
                {
                    Thread.Sleep(500);
                }
            }
        }

        private static T OnOwnThread<T>(Func<T> call)
        {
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

        private string Version(string versionType)
        {
            return OnOwnThread(() => _notifier.GetConfigurationValue(SupportedProduct.POS, versionType, "ProductVersion"));
        }

        [Fact]
        public void ACheckFindsThePatchAndTheDownloadLandsWithItsChecksumVerified()
        {
            Assert.True(OnOwnThread(_notifier.TryCheckForUpdatesFromIxdevia));
            Assert.Equal("7.31.12.5", Version("AvailableVersion"));

            Assert.True(OnOwnThread(() => _notifier.TryDownloadUpdates(InputSignal.NoSignal, SupportedProduct.POS)));
            var until = DateTime.UtcNow.AddSeconds(30);
            while (Version("DownloadedVersion") != "7.31.12.5" && DateTime.UtcNow < until)
                Thread.Sleep(500);
            Assert.Equal("7.31.12.5", Version("DownloadedVersion"));
            Assert.True(File.Exists(Path.Combine(Constants.PendingUpgradePath, "POS-7.31.12.5.msp")));
        }

        [Fact]
        public void AWrongSerialNumberIsRefused()
        {
            _database.Write("LicenseServer.SerialNumber", "999999999999");
            try
            {
                Assert.False(OnOwnThread(_notifier.TryCheckForUpdatesFromIxdevia));
                Assert.Equal("", Version("AvailableVersion"));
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
            File.WriteAllText(catalogue, published.Replace("\"status\": \"Normal\"", "\"status\": \"Withdrawn\""));
            try
            {
                Assert.False(OnOwnThread(() => _notifier.TryDownloadUpdates(InputSignal.NoSignal, SupportedProduct.POS)));
                Assert.Equal("", Version("AvailableVersion"));
                Assert.False(File.Exists(Path.Combine(Constants.PendingUpgradePath, "POS-7.31.12.5.msp")));
            }
            finally
            {
                File.WriteAllText(catalogue, published);
            }
        }

        [Fact]
        public void AHeadOfficeSiteTakesItsScheduleFromTheOnlineService()
        {
            SetDataAgent(1);
            _database.Write("OnlinePatch.ConfigurationFileUpdatedDateTime", DateTime.Now.AddMinutes(-5));
            try
            {
                OnOwnThread(_notifier.TryCheckForUpdatesFromIxdevia);
                var downloadTime = OnOwnThread(() => _notifier.GetConfigurationValue(SupportedProduct.SENTINEL, "", "DownloadStartTime"));
                Assert.Equal(TimeSpan.FromHours(7), DateTime.Parse(downloadTime, System.Globalization.CultureInfo.InvariantCulture).TimeOfDay);
                Assert.Equal("True", OnOwnThread(() => _notifier.GetConfigurationValue(SupportedProduct.SENTINEL, "", "TerminalRollout")));
            }
            finally
            {
                SetDataAgent(0);
            }
        }

        /// <summary>
        /// The site is head-office controlled while the Data Agent communication process is active.
        /// </summary>
        private void SetDataAgent(int active)
        {
            using (var admin = _server.OpenAdmin())
            {
                var command = new System.Data.SqlClient.SqlCommand("update CommunicationProcess set IsActive = @active where ProcessName = 'DataAgent'", admin);
                command.Parameters.AddWithValue("active", active);
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            _service.StandardInput.Write("q");
            _service.StandardInput.Flush();
            if (!_service.WaitForExit(30000))
                _service.Kill();
        }
    }
}
