/*
 * Checks the notifier watchdog in two ways. One test runs the built watchdog executable under Mono
 * and reads its log. The others call single watchers directly, with a mocked clock whose UtcNow
 * and LocalNow both return the _now field. Advancing _now between Check calls is how each test
 * moves time across the watchers' intervals.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.NotifierWatchdogApplication;
using Moq;
using Xunit;

namespace UpgradeSystem.Tests
{
    /// <summary>
    /// Shares the SQL Server fixture, whose database the communication-server test writes settings
    /// into.
    /// </summary>
    [Collection("SQL Server")]
    public class WatchdogTests
    {
        private readonly Mock<IClock> _clock = new Mock<IClock>();
        private DateTime _now = new DateTime(2026, 12, 18, 9, 0, 0, DateTimeKind.Utc);

        public WatchdogTests(SqlServerFixture server)
        {
            // Both clock properties read _now on every call, so tests move time by reassigning the
            // field.
            _clock.Setup(c => c.UtcNow).Returns(() => _now);
            _clock.Setup(c => c.LocalNow).Returns(() => _now);
        }

        [Fact]
        public void EverySecondEachWatcherRunsInOrderAndOneFailureStopsNoOther()
        {
            MonoProgram.SeedInstall();
            // Runs the executable for 4500 ms and returns its log text.
            var log = MonoProgram.RunAndReadLog("IxdeviaWatchdogApplication.exe", "", Constants.WatchdogLogFilename, 4500);

            Assert.Contains("Starting", log);
            Assert.Contains("Comms server heartbeat: 60000 ms", log);
            // Mono has no service control manager: each service watcher's failure is logged and the
            // next watcher still runs, in the order Program lists them, on every tick.
            var order = new[] { "Notifier", "Analytics Upload Agent", "Enterprise Data Agent", "Online Backup", "Online Services Agent", "Upgrade Service", "Payment Server", "JaldeRa SQL Instance" };
            // Takes the watcher name between "checking " and the first colon of each error line.
            var checks = log.Split('\n').Where(l => l.Contains("Error while checking ")).Select(l => l.Substring(l.IndexOf("checking ") + 9).Split(':')[0]).ToList();
            // At least three full rounds of eight checks inside 4.5 seconds.
            Assert.True(checks.Count >= order.Length * 3);
            // The first round's names must appear exactly in the listed order.
            Assert.Equal(order, checks.Take(order.Length));
            Assert.Contains("Online Marketing application, file not found", log);
        }

        [Fact]
        public void CommunicationServerIsCheckedOncePerThreeHeartbeatsInSeconds()
        {
            var database = new DatabaseHelper(new OlpRegistry(new FileSystem()), new OlpEnvironment(), new Clock());
            // A 60-second heartbeat makes the check interval three heartbeats, 180 seconds.
            database.Write("CommunicationServer.HeartbeatTimeSeconds", 60);
            // The host address is this machine's name in upper case.
            database.Write("CommunicationServer.HostAddress", System.Net.Dns.GetHostName().ToUpperInvariant());
            var settings = new SystemSettings(new GlobalSettingsProvider(database), database, _clock.Object);
            var watcher = new CommunicationServiceWatcher(settings, _clock.Object);

            // At 179 seconds, under 180, Check returns without reaching the service.
            _now = _now.AddSeconds(179);
            watcher.Check();
            // Past three heartbeats the watcher goes on to the service itself, which Mono cannot
            // reach.
            _now = _now.AddSeconds(2);
            // At 181 seconds Check goes on to the service, and that step throws
            // NotImplementedException on Mono.
            Assert.Throws<NotImplementedException>(() => watcher.Check());
        }

        [Fact]
        public void OnlineMarketingStartsInTheFirstNamedNonAdminSessionAtMostEveryFiveMinutes()
        {
            // A unique temp folder keeps parallel or repeated runs apart.
            var folder = Path.Combine(Path.GetTempPath(), "marketing-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "POSOnlineMarketing.exe"), "");
            var registry = new Mock<IOlpRegistry>();
            registry.Setup(r => r.IxdeviaInstallationPath).Returns(folder);
            var controller = new Mock<IProcessController>();
            // No running instance is reported, so each allowed check tries to start one.
            controller.Setup(c => c.GetProcessesByName(Constants.OnlineMarketingAppName)).Returns(new IProcess[0]);
            var sessions = new Mock<ISessionInfoProvider>();
            // The first session has no user name and the second is an admin, so "ben" is the first
            // that qualifies and "carl" is never used.
            sessions.Setup(s => s.GetSessionList(It.IsAny<string>())).Returns(() => new[]
            {
                Session("", UserAccountType.NormalUser),
                Session("anna", UserAccountType.AdminUser),
                Session("ben", UserAccountType.NormalUser),
                Session("carl", UserAccountType.NormalUser)
            }.ToList());
            var watcher = new OnlineMarketingWatcher(registry.Object, new FileSystem(), controller.Object, sessions.Object, new Mock<IOlpEnvironment>().Object, _clock.Object);

            // Starts at 0 minutes, skips at 4, starts again at 6: two launches in all.
            watcher.Check();
            _now = _now.AddMinutes(4);
            watcher.Check();
            _now = _now.AddMinutes(2);
            watcher.Check();

            controller.Verify(c => c.CreateProcessForUser(It.Is<ProcessStartInfo>(p => p.FileName == Path.Combine(folder, "POSOnlineMarketing.exe")),
                It.Is<ISessionInfo>(s => s.UserName == "ben")), Times.Exactly(2));
            controller.Verify(c => c.CreateProcessForUser(It.IsAny<ProcessStartInfo>(), It.Is<ISessionInfo>(s => s.UserName != "ben")), Times.Never());
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Builds a mocked session exposing only a user name and an account type.
        /// </summary>
        private static ISessionInfo Session(string user, UserAccountType type)
        {
            var session = new Mock<ISessionInfo>();
            session.Setup(s => s.UserName).Returns(user);
            session.Setup(s => s.AccountType).Returns(type);
            return session.Object;
        }
    }
}
