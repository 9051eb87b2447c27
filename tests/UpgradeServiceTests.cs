using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders;
using Moq;
using Xunit;

namespace UpgradeSystem.Tests
{
    [Collection("SQL Server")]
    public class UpgradeServiceTests
    {
        /// <summary>
        /// The theory runs once per InlineData row, so the Unix-style and Windows-style help
        /// switches must both give the same result.
        /// </summary>
        [Theory]
        [InlineData("-h")]
        [InlineData("/?")]
        public void HelpPrintsTheUsageWithExitCodeOne(string argument)
        {
            string output;
            Assert.Equal(1, MonoProgram.Run("UpgradeService.exe", argument, out output));
            Assert.Contains("-upgrade <Product>", output);
        }

        [Fact]
        public void ConsoleModeRunsTheEngineUntilQ()
        {
            MonoProgram.SeedInstall();
            // The log's current length is taken as a starting offset, so that lines left by
            // earlier runs cannot satisfy the asserts below; a missing log counts as length 0.
            var logPath = Path.Combine(Constants.LogsPath, "UpgradeService.log");
            var logStart = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;
            // The test later writes to the process's standard input, which only works if the
            // process was started with that input redirected.
            using (var process = MonoProgram.Start("UpgradeService.exe", "-console", true))
            {
                // The prompt is the first line of output, so reading it blocks until the service
                // has reached its key loop.
                Assert.Contains("Press 'q' to stop", process.StandardOutput.ReadLine());
                // Once the role is known from the database, the peer and notifier hosts listen.
                Assert.True(Listening(8585) && Listening(8586));
                process.StandardInput.Write("q");
                // The writer buffers, so without the flush the 'q' might never reach the process
                // and the wait below would time out.
                process.StandardInput.Flush();
                // The wait is capped at 30 seconds; a stop requested by the user must end with
                // exit code 0.
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
            }
            var log = MonoProgram.ReadLog(logPath, logStart);
            Assert.Contains("Initialising UpgraderCore", log);
            Assert.Contains("Opened WCF service host for NotifierServer", log);
            Assert.Contains("<Stopping due to user pressing 'q'>", log);
        }

        /// <summary>
        /// Polls the port up to 40 times, 500 ms apart (about 20 seconds in all), and returns true
        /// on the first accepted connection, which the using block closes again at once; a refused
        /// connection throws SocketException and counts as not listening yet.
        /// </summary>
        private static bool Listening(int port)
        {
            for (var i = 0; i < 40; i++)
            {
                try
                {
                    using (new System.Net.Sockets.TcpClient("127.0.0.1", port))
                        return true;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    Thread.Sleep(500);
                }
            }
            return false;
        }

        [Fact]
        public void CommandLineSelectsTheModeAndTheWorkersProduct()
        {
            Assert.Equal(CommandLineOptions.RunMode.Default, new CommandLineOptions(new string[0]).Mode);
            // The switch is matched regardless of case: "-SERVICE" in capitals still selects
            // service mode.
            Assert.Equal(CommandLineOptions.RunMode.Service, new CommandLineOptions(new[] { "-SERVICE" }).Mode);

            // The worker mode needs both a product and a terminal mode; the mode word is accepted
            // as "Client" or "server", but the product must match exactly, as the "pos" case below
            // shows.
            var worker = new CommandLineOptions(new[] { "-upgrade", "POS", "Client" });
            Assert.Equal(CommandLineOptions.RunMode.UpgradeWorker, worker.Mode);
            Assert.Equal(SupportedProduct.POS, worker.ProductToUpgrade);
            Assert.Equal(Mode.Client, worker.UpgradeWorkerServiceMode);
            Assert.Equal(Mode.Server, new CommandLineOptions(new[] { "-upgrade", "POS", "server" }).UpgradeWorkerServiceMode);

            // A missing mode, or a product name in the wrong case, is rejected with
            // FormatException rather than falling back to a default.
            Assert.Throws<FormatException>(() => new CommandLineOptions(new[] { "-upgrade", "POS" }));
            Assert.Throws<FormatException>(() => new CommandLineOptions(new[] { "-upgrade", "pos", "server" }));

            // A finished run lets go of the mutex, so the next run is not taken for a second copy.
            Assert.Equal(0, InterprocessHandover.WithMutex("Global\\OlpTestRun", () => 2, () => 0));
            // The second call must give the same 0 as the first; had the first call kept the
            // mutex, this one would have been treated as a second running copy.
            Assert.Equal(0, InterprocessHandover.WithMutex("Global\\OlpTestRun", () => 2, () => 0));
        }
    }

    /// <summary>
    /// An empty temporary folder of .exe files stands in for the program folder, and every start
    /// made through the mocked controller is recorded in _started as "X.exe for user", "... as
    /// admin" or "... in service session".
    /// </summary>
    public class ProcessKillerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "killer-" + Guid.NewGuid().ToString("N"));
        private readonly Mock<IProcessController> _controller = new Mock<IProcessController>();
        private readonly Mock<ISessionInfoProvider> _sessions = new Mock<ISessionInfoProvider>();
        private readonly Mock<IDatabaseHelper> _database = new Mock<IDatabaseHelper>();
        private readonly List<string> _started = new List<string>();
        private readonly ProcessKiller _killer;

        public ProcessKillerTests()
        {
            Directory.CreateDirectory(_folder);
            // Empty files are enough because starts go through the mocked controller; the third
            // test shows that a missing file keeps its program from starting.
            foreach (var exe in new[] { "Till", "Manager", "Report", "Backoffice", "Agent", "UpgradeService" })
            {
                File.WriteAllText(Path.Combine(_folder, exe + ".exe"), "");
            }
            // The current process is UpgradeService in session 0, so the killer can recognise
            // itself among the running programs.
            _controller.Setup(c => c.GetCurrentProcess()).Returns(Process("UpgradeService", 0).Object);
            // By default no process runs under any name; Running adds a more specific setup, which
            // Moq checks before this general one.
            _controller.Setup(c => c.GetProcessesByName(It.IsAny<string>())).Returns(new IProcess[0]);
            _controller.Setup(c => c.Create(It.IsAny<ProcessStartInfo>())).Returns((ProcessStartInfo s) =>
            {
                _started.Add(Path.GetFileName(s.FileName) + " in service session");
                return Process(s.FileName, 0).Object;
            });
            _controller.Setup(c => c.CreateProcessForUser(It.IsAny<ProcessStartInfo>(), It.IsAny<ISessionInfo>())).Returns((ProcessStartInfo s, ISessionInfo u) =>
            {
                _started.Add(Path.GetFileName(s.FileName) + " for " + u.UserName);
                return Process(s.FileName, u.SessionId).Object;
            });
            _controller.Setup(c => c.CreateProcessForUserAsAdmin(It.IsAny<ProcessStartInfo>(), It.IsAny<ISessionInfo>())).Returns((ProcessStartInfo s, ISessionInfo u) =>
            {
                _started.Add(Path.GetFileName(s.FileName) + " for " + u.UserName + " as admin");
                return Process(s.FileName, u.SessionId).Object;
            });
            // There are three sessions: SYSTEM in session 0, anna as an admin in session 2, and
            // ben as a normal user in session 3. A new list is built on each call.
            _sessions.Setup(p => p.GetSessionList(It.IsAny<string>())).Returns(() => new List<ISessionInfo>
            {
                Session(0, "SYSTEM", UserAccountType.SystemUser),
                Session(2, "anna", UserAccountType.AdminUser),
                Session(3, "ben", UserAccountType.NormalUser)
            });
            var environment = new Mock<IOlpEnvironment>();
            environment.Setup(e => e.LocalMachineName).Returns("TILL1");
            // The search folders begin with one that does not exist, so the killer has to get past
            // it to find the executables in the real folder.
            _killer = new ProcessKiller(_database.Object, _controller.Object, _sessions.Object, environment.Object, new FileSystem(),
                new[] { Path.Combine(_folder, "missing"), _folder });
        }

        private static Mock<IProcess> Process(string name, int sessionId)
        {
            var process = new Mock<IProcess>();
            process.Setup(p => p.ProcessName).Returns(name);
            process.Setup(p => p.SessionId).Returns(sessionId);
            return process;
        }

        private static ISessionInfo Session(int id, string user, UserAccountType type)
        {
            var session = new Mock<ISessionInfo>();
            session.Setup(s => s.SessionId).Returns(id);
            session.Setup(s => s.UserName).Returns(user);
            session.Setup(s => s.AccountType).Returns(type);
            return session.Object;
        }

        /// <summary>
        /// Each call returns a new array, but it always holds the same mock, so Verify counts every
        /// Kill made on that process.
        /// </summary>
        private Mock<IProcess> Running(string exe, int sessionId)
        {
            var process = Process(exe, sessionId);
            _controller.Setup(c => c.GetProcessesByName(exe)).Returns(() => new[] { process.Object });
            return process;
        }

        /// <summary>
        /// The killer gets 300 ms between Start and Stop to act before the test's assertions
        /// inspect the mocks.
        /// </summary>
        private void KillOnce(IList<TargetProgram> programs, Mode mode, bool remote)
        {
            _killer.Start(programs, mode, remote);
            Thread.Sleep(300);
            _killer.Stop();
        }

        [Fact]
        public void KeepsTheProgramsClosedAndRestartsThemByTheirRules()
        {
            var till = Running("Till", 3);
            var manager = Running("Manager", 2);
            var self = Running("UpgradeService", 0);
            var service = new Mock<IService>();
            service.Setup(s => s.Status).Returns(ServiceControllerStatus.Running);
            _controller.Setup(c => c.GetServiceByName("Agent Service")).Returns(service.Object);
            var programs = new List<TargetProgram>
            {
                new TargetProgram("Till", true),
                new TargetProgram("Manager", true) { AccountType = UserAccountType.AdminUser },
                new TargetProgram("Report", true),
                new TargetProgram("Backoffice", true) { Action = PostUpgradeAction.AlwaysStart, AccountType = UserAccountType.AdminUser },
                new TargetProgram("Agent", "Agent Service"),
                new TargetProgram("UpgradeService", "Upgrader Service") { Action = PostUpgradeAction.NeverStart }
            };

            KillOnce(programs, Mode.Client, true);

            till.Verify(p => p.Kill(), Times.Once());
            manager.Verify(p => p.Kill(), Times.Once());
            service.Verify(s => s.Stop(), Times.Once());
            // UpgradeService is in the list of programs but is the current process, so it is never
            // killed.
            self.Verify(p => p.Kill(), Times.Never());
            _database.Verify(d => d.KillDbConnections(), Times.Once());

            // The service now reports Stopped, so the restart has something to start.
            service.Setup(s => s.Status).Returns(ServiceControllerStatus.Stopped);
            _killer.RestartProcesses();

            // Trace: Till ran in ben's session 3 and comes back for ben; Manager ran in anna's
            // session 2 and comes back for her as admin. Report was not running, so it stays
            // closed. Backoffice is AlwaysStart with an admin account type, so anna gets it as
            // admin and ben gets it normally. UpgradeService is NeverStart, and SYSTEM's session
            // never gets a start.
            Assert.Equal(new[]
            {
                "Till.exe for ben",
                "Manager.exe for anna as admin",
                "Backoffice.exe for anna as admin",
                "Backoffice.exe for ben"
            }, _started);
            service.Verify(s => s.Start(), Times.Once());
        }

        [Fact]
        public void ServerAndRemoteRulesDecideWhatComesBack()
        {
            var programs = new List<TargetProgram>
            {
                new TargetProgram("Till", false) { Action = PostUpgradeAction.AlwaysStartOnServer },
                new TargetProgram("Manager", false) { Action = PostUpgradeAction.AlwaysStartExceptAfterRemote },
                new TargetProgram("Report", true) { Action = PostUpgradeAction.AlwaysStartOnServer, AccountType = UserAccountType.AdminUser, ForceAccountType = true }
            };

            KillOnce(programs, Mode.Client, true);
            _killer.RestartProcesses();
            // Nothing running, a client terminal and a remote upgrade mean no action applies; the
            // list also stays empty, so the next assert sees only the server-mode starts.
            Assert.Empty(_started);

            KillOnce(programs, Mode.Server, false);
            _killer.RestartProcesses();
            // On the server, without a remote upgrade, the programs built with false start in the
            // service session. Report, built with true and forced to the admin account type,
            // starts as admin in every user session, ben's included.
            Assert.Equal(new[]
            {
                "Till.exe in service session",
                "Manager.exe in service session",
                "Report.exe for anna as admin",
                "Report.exe for ben as admin"
            }, _started);
        }

        [Fact]
        public void AProgramThatCannotStartDoesNotStopTheOthers()
        {
            // Till.exe is removed, so the expected list shows Till is skipped without an exception
            // while Report, listed after it, still starts.
            File.Delete(Path.Combine(_folder, "Till.exe"));
            var programs = new List<TargetProgram>
            {
                new TargetProgram("Till", false) { Action = PostUpgradeAction.AlwaysStart },
                new TargetProgram("Report", false) { Action = PostUpgradeAction.AlwaysStart }
            };
            KillOnce(programs, Mode.Server, false);
            _killer.RestartProcesses();
            Assert.Equal(new[] { "Report.exe in service session" }, _started);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }

    public class ReportTimerTests
    {
        [Fact]
        public void TheReportTimerSendsTheServersOwnResult()
        {
            var settings = new Mock<IOlpSystemSettings>();
            settings.Setup(x => x.SerialNumber).Returns("123456789012");
            var database = new Mock<IDatabaseHelper>();
            // One client terminal means the server must wait for that client's result before it
            // reports its own.
            database.Setup(d => d.TotalClientTerminals).Returns(1);
            var api = new Mock<IOlsClientProvider>();
            Action<IOnlineUpgradeService> sent = null;
            // The callback captures the API call rather than running it, so the test can later run
            // it against its own mock service and inspect the contract sent; Returns(true) acts as
            // if the call succeeded.
            api.Setup(a => a.TryPerformApiCall("ReportUpgradeStatus", It.IsAny<Action<IOnlineUpgradeService>>()))
                .Callback((string name, Action<IOnlineUpgradeService> call) => sent = call).Returns(true);
            var registry = new Mock<IOlpRegistry>();
            var disk = new FileSystem();
            var clock = new Clock();
            // The configuration is built from an empty in-memory Configuration document.
            var config = new Ixdevia.Enterprise.OnlinePatch.Config.OlpConfig(new Ixdevia.Enterprise.OnlinePatch.Config.OlpConfigProvider(
                new Ixdevia.Enterprise.OnlinePatch.Config.InMemoryOlpConfigSource(System.Text.Encoding.UTF8.GetBytes("<Configuration />")), new Ixdevia.Enterprise.OnlinePatch.Config.OlpConfigInitialiser(clock)), clock);
            var core = new UpgraderCore(database.Object, disk, clock, new Mock<IOlpEnvironment>().Object, new Mock<IProcessController>().Object,
                registry.Object, new Mock<ISessionInfoProvider>().Object, config, new Mock<IDownloadManager>().Object, new Mock<IErrorReportLog>().Object,
                new Mock<INotifierClientManager>().Object, api.Object, new Mock<IPeerClientManager>().Object, new Mock<IServerProvider>().Object,
                new Mock<IServerProvider>().Object, settings.Object, new Mock<IProcessKiller>().Object, new Mock<IServiceModeDiscovery>().Object,
                new Mock<IUpgradeClient>().Object, new Mock<IUpgradeWorkerSetup>().Object, new ProductManager(settings.Object, registry.Object, disk));
            // The server terminal's state once its role is known.
            typeof(UpgraderCore).GetProperty("ServiceMode").SetValue(core, Mode.Server);
            // The communicator is injected by reflection and shares the same API mock, so a report
            // it makes lands in the captured callback.
            typeof(UpgraderCore).GetField("_communicator", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(core,
                new ServerCommunicator(core, settings.Object, config,
                    new Mock<INotifierClientManager>().Object, new Mock<IPeerClientManager>().Object, new Mock<IDownloadManager>().Object, api.Object, disk, clock));

            // With a client terminal to wait for, the server's own result waits for the timer.
            core.ReportUpgradeStatus(UpgraderApplicationStatus.UpgradeSuccess, "", "", 501, true, "TILL1");
            // Nothing is sent yet, because a client terminal is still outstanding.
            Assert.Null(sent);
            core.StartReportUpgradeStatusTimer();
            // The elapsed handler is invoked directly, with null sender and arguments, instead of
            // waiting for the real timer to fire.
            typeof(UpgraderCore).GetMethod("ReportUpgradeStatusTimerElapsed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(core, new object[] { null, null });

            var service = new Mock<IOnlineUpgradeService>();
            // Running the captured call against a mock service makes the report visible to Verify.
            sent(service.Object);
            // The contract must carry the patch id 501, success, the server flag and the terminal
            // name given to ReportUpgradeStatus above.
            service.Verify(x => x.ReportUpgradeStatus(It.Is<ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.UpgradeStatusContract.UpgradeStatusContract>(
                r => r.PatchDetailsId == 501 && r.IsInstallationSuccessful && r.IsServer && r.TerminalName == "TILL1")));
            // Every terminal has reported, so the timer that repeats until then stops.
            Assert.False(((System.Timers.Timer)typeof(UpgraderCore).GetField("_reportUpgradeStatusTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(core)).Enabled);
        }
    }
}
