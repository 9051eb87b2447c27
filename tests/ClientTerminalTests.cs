/*
 * Drives a server terminal and a client terminal through the upgrade service's multi-terminal
 * behaviour and judges each outcome from the services' log text, the files they leave and, in the
 * last test, a direct call to ServiceModeDiscovery. Each test seeds terminal state, starts
 * databases and services in a chosen order, and polls logs with MonoProgram.WaitFor. The order of
 * the StartDatabase, StartService and KillService calls decides which machine acts first. The
 * class shares the "SQL Server" xUnit collection with the other database tests, so their tests run
 * one after another, and _terminals is disposed after each test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Ixdevia.Enterprise.OnlinePatch;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService;
using Moq;
using Xunit;

namespace UpgradeSystem.Tests
{
    [Collection("SQL Server")]
    public class ClientTerminalTests : IDisposable
    {
        /// <summary>
        /// The only instance member: every other Terminals call goes through the class itself, so
        /// this object exists for Dispose to run after each test.
        /// </summary>
        private readonly Terminals _terminals = new Terminals();
        /// <summary>
        /// Folder of patch files under the repository root, handed to SeedFinishedInstall and
        /// SeedDownloadedPatch.
        /// </summary>
        private readonly string _patches = Path.Combine(MonoProgram.RepositoryRoot(), "stubs", "OnlineUpgradeService", "data", "patches");

        [Fact]
        public void AClientTerminalRegistersAndGetsThePatchTheServerRolledOut()
        {
            // The server gets "(local)" and the client gets the server's name in the same
            // argument, so the database is on the server. It is started, and a finished install
            // seeded there, before either service runs.
            Terminals.Seed(Terminals.Server, 1, "(local)");
            Terminals.Seed(Terminals.Client, 2, Terminals.Server);
            Terminals.StartDatabase(Terminals.Server);
            Terminals.SeedFinishedInstall(Terminals.Server, _patches);
            Terminals.StartService(Terminals.Server);
            Terminals.StartService(Terminals.Client);

            // The client keeps the package as downloaded once its checksum is verified.
            MonoProgram.WaitFor(() => Terminals.Log(Terminals.Client).Contains("DownloadedVersion/ProductVersion to \"7.31.12.5\""), 60);
            // The log line above is awaited first, so by now the verified package must already sit
            // in the client's PendingUpgrades folder.
            Assert.True(File.Exists(Terminals.Folder(Terminals.Client, "OnlinePatch/PendingUpgrades/POS-7.31.12.5.msp")));
            // Awaited on its own because the server's registration message need not come before
            // the client's download.
            MonoProgram.WaitFor(() => Terminals.Log(Terminals.Server).Contains("Client 10.78.0.2 has registered"), 30);
        }

        /// <summary>
        /// The database on the client terminal: the server terminal's patch is due for
        /// auto-install at once.
        /// </summary>
        private void SeedDatabaseOnTheClient()
        {
            // The mirror of the first test's seeding: the client now hosts the database, and its
            // UpgradeMaster setting names the server.
            Terminals.Seed(Terminals.Client, 2, "(local)");
            Terminals.Seed(Terminals.Server, 1, Terminals.Client);
            Terminals.StartDatabase(Terminals.Client);
            Terminals.WriteSetting(Terminals.Client, "OnlinePatch.UpgradeMaster", Terminals.Server);
            // NextInstallStartTime is today's midnight, so it is already past. At 14:00, for
            // example, the install is 14 hours overdue, and with a zero grace period it is due on
            // the first tick.
            Terminals.SeedDownloadedPatch(Terminals.Server, _patches, "<AutoInstall>true</AutoInstall><ShutdownGracePeriodMinutes>0</ShutdownGracePeriodMinutes>"
                + "<NextInstallStartTime>" + DateTime.Today.ToString(CultureInfo.InvariantCulture) + "</NextInstallStartTime>", "");
        }

        [Fact]
        public void TheDatabaseMachineInstallsFirstAndThenTheServer()
        {
            // The client, as database machine, is started and awaited through one tick before the
            // server starts, so the server finds it answering.
            SeedDatabaseOnTheClient();
            Terminals.StartService(Terminals.Client);
            // The database machine is up (its first tick done) before the server asks it.
            MonoProgram.WaitFor(() => Terminals.Log(Terminals.Client).Contains("Finished OLP: TimerElapsed 0"), 30);
            Terminals.StartService(Terminals.Server);

            // The client fetches the package from the server and starts its own install.
            MonoProgram.WaitFor(() => Terminals.Log(Terminals.Client).Contains("Setting up copy of service to act as upgrade worker"), 60);
            var log = Terminals.Log(Terminals.Client);
            Assert.Contains("DownloadedVersion/ProductVersion to \"7.31.12.5\"", log);
            // The server has moved to DbMachineUpgradeInProgress instead of starting its own
            // install.
            Assert.Contains("changed from Normal to DbMachineUpgradeInProgress", Terminals.Log(Terminals.Server));

            // The server keeps the POS programs closed, through its next tick, and asks once.
            MonoProgram.WaitFor(() => Terminals.Log(Terminals.Server).Contains("RemoteUpgradeInProgress in"), 40);
            // The server has entered RemoteUpgradeInProgress and has not left it. The client has
            // had exactly one StartInstallOnDatabaseTerminal call, and the server has not started
            // a worker of its own. The regex escapes the parentheses because unescaped they would
            // form a group.
            Assert.DoesNotContain("changed from RemoteUpgradeInProgress", Terminals.Log(Terminals.Server));
            Assert.Single(Regex.Matches(Terminals.Log(Terminals.Client), "DEBUG Client \\(local\\) called StartInstallOnDatabaseTerminal"));
            Assert.DoesNotContain("Setting up copy of service", Terminals.Log(Terminals.Server));

            // The state the database machine's finished worker leaves, with POS 7.31.12.5 installed:
            // its success lets the server install.
            Terminals.KillService(Terminals.Client);
            // The client's service is killed, not stopped, and its state is rewritten as its
            // finished worker would leave it. Only after that restart does the server start its
            // own worker and report the client's success (Svr:False, Succ:True).
            Terminals.Seed(Terminals.Client, 2, "(local)");
            Terminals.InstallPos(Terminals.Client, "7.31.12.5");
            Terminals.SeedFinishedInstall(Terminals.Client, _patches);
            Terminals.StartService(Terminals.Client);
            MonoProgram.WaitFor(() => Terminals.Log(Terminals.Server).Contains("Setting up copy of service to act as upgrade worker"), 60);
            Assert.Contains("ReportToIxdevia(Svr:False, Succ:True, T:olp-client", Terminals.Log(Terminals.Server));
        }

        [Fact]
        public void AnUnreachableDatabaseMachineIsReportedAndTheServerInstallsItself()
        {
            // Only the client's database runs: its service is never started, so the server cannot
            // reach it. The online service gives the folder whose reports.log must then hold
            // exactly one line.
            SeedDatabaseOnTheClient();
            var online = Terminals.StartOnlineService(Terminals.Server);
            Terminals.StartService(Terminals.Server);

            MonoProgram.WaitFor(() => Terminals.Log(Terminals.Server).Contains("Setting up copy of service to act as upgrade worker"), 60);
            var report = Assert.Single(File.ReadAllLines(Path.Combine(online, "reports.log")));
            Assert.Contains("database hosted machine is not reachable", report);
        }

        [Fact]
        public void AClientTerminalTakesOverOnlyFromASilentServer()
        {
            // First round: a heartbeat stamped now. After the client reports Client mode, the
            // five-second sleep gives its ticks time to switch if they would; the service is
            // stopped before the setting is rewritten.
            Terminals.Seed(Terminals.Client, 2, "(local)");
            Terminals.StartDatabase(Terminals.Client);
            Terminals.WriteSetting(Terminals.Client, "OnlinePatch.UpgradeMaster", Terminals.Server);
            Terminals.WriteSetting(Terminals.Client, "OnlinePatch.LastServerHeartbeatTime", DateTime.Now.ToString(CultureInfo.InvariantCulture));
            Terminals.StartService(Terminals.Client);
            MonoProgram.WaitFor(() => Terminals.Log(Terminals.Client).Contains("ServiceMode: Client"), 30);
            System.Threading.Thread.Sleep(5000);
            Assert.DoesNotContain("switched to Server", Terminals.Log(Terminals.Client));
            Terminals.StopService(Terminals.Client);

            // A heartbeat older than the server rediscovery period (5 days).
            Terminals.WriteSetting(Terminals.Client, "OnlinePatch.LastServerHeartbeatTime", DateTime.Now.AddDays(-6).ToString(CultureInfo.InvariantCulture));
            // The six-day-old heartbeat is past the five-day period, so on restart the client
            // takes over and writes its own name as UpgradeMaster.
            Terminals.StartService(Terminals.Client);
            MonoProgram.WaitFor(() => Terminals.Log(Terminals.Client).Contains("Service running mode switched to Server"), 30);
            Assert.Contains("Write OnlinePatch.UpgradeMaster: olp-client", Terminals.Log(Terminals.Client));

            // The database machine is known by its name whatever the letter case.
            var environment = new Mock<IOlpEnvironment>();
            // The registry's live data source begins with the local machine's name. With network
            // status Client and empty mocks for the rest, TryFindServerFromRegistry(false) still
            // returns true.
            environment.Setup(e => e.LocalMachineName).Returns("SHOPDB");
            var registry = new Mock<IOlpRegistry>();
            registry.Setup(r => r.LiveDataSource).Returns(new DataSource("SHOPDB\\SQLEXPRESS", "Pos"));
            registry.Setup(r => r.NetworkStatus).Returns(NetworkStatus.Client);
            Assert.True(new ServiceModeDiscovery(new Mock<IOlpConfig>().Object, environment.Object, registry.Object, new Clock(), new Mock<IOlpSystemSettings>().Object).TryFindServerFromRegistry(false));
        }

        public void Dispose()
        {
            // Runs after every test, because xUnit builds a new instance of this class for each
            // one.
            _terminals.Dispose();
        }
    }
}
