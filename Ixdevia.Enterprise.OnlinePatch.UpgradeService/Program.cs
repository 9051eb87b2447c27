using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.BITS;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    internal static class Program
    {
        private static readonly Log.OnlinePatchTrace Log = 
            new Log.OnlinePatchTrace("UpgradeService.Program", "UpgradeService.P");

        // ReSharper disable once InconsistentNaming
        private static readonly ManualResetEvent StopEventReceived = new ManualResetEvent(false);

        /// <returns>An exit code</returns>
        private static int Main(string[] args)
        {
            // Logger name and BITS tracer factory are set before anything logs, so every component
            // writes through the same logger.
            Ixdevia.Enterprise.OnlinePatch.Log.OnlinePatchTrace.LoggerName = "UpgradeServiceLogger";
            Ixdevia.Enterprise.OnlinePatch.BITS.Logger.TracerFactoryFunc = Ixdevia.Enterprise.OnlinePatch.Log.OnlinePatchTrace.BitsFactory;
            // Enables TLS 1.1 and 1.2 beside TLS 1.0. On .NET 4.5 the default omits the newer
            // protocols, and HTTPS calls to servers that require them would fail.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                   SecurityProtocolType.Tls11 |
                                                   SecurityProtocolType.Tls12;
            // Attached before any other work, so failures during startup are logged too.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            var options = new CommandLineOptions(args);

            if (options.Mode == CommandLineOptions.RunMode.PrintUsage)
            {
                CommandLineOptions.PrintUsage();
                // Exit code 1 marks the run as unsuccessful even though only usage was printed.
                return 1; // Not a successful run
            }

            // Even if we're running as a console program, only one copy of the service or the upgrade worker can be active across the box.
            var mutexName
                = options.Mode == CommandLineOptions.RunMode.UpgradeWorker
                    ? "Global\\IxdeviaUpgrade#WorkerRunning"
                    : "Global\\IxdeviaUpgrade#ServiceRunning";

            // The first delegate runs when the named mutex is already held, and the second when
            // this process owns it. Because of the Global prefix, the mutex is shared across all
            // sessions on the machine. Worker and service use different names, so one of each can
            // run at the same time.
            return
                InterprocessHandover.WithMutex(mutexName, 
                    () =>
                    {
                        Log.Error("Tried to run as {0}, but another copy is already running", options.Mode);
                        return 2; // Stopped due to already running
                    },
                    () =>
                    {
                        var exitCode = RunUpgrader(options);
                        Log.Info("Exiting with return code {0}", exitCode);
                        return exitCode;
                    });
        }

        private static int RunUpgrader(CommandLineOptions options)
        {
            // Establish the current working directory as the directory containing the EXE
            var disk = new FileSystem();
            // Later code relies on relative paths that resolve against the EXE folder. A Windows
            // service otherwise starts in the system directory.
            disk.DirectorySetCurrent(AppDomain.CurrentDomain.BaseDirectory); 

            // Logger opens the log file at configure-time, rather than on demand, so ensure nobody else is using it before configuring
            var logFile = (options.Mode == CommandLineOptions.RunMode.UpgradeWorker)
                ? Constants.UpgradeWorkerLogPath
                : Constants.UpgradeServiceLogPath;
            // This must come before XmlConfigurator.Configure. If another process still holds the
            // file, log4net's appender fails once and never logs.
            WaitForLogFileAccess(disk, logFile);

            // Configure logger
            log4net.Config.XmlConfigurator.Configure(new FileInfo(ConfigurationManager.AppSettings["log4net-config-file"]));

            var clock             = new Clock();
            var registry          = new OlpRegistry(disk);
            var environment       = new OlpEnvironment();
            var databaseHelper    = new DatabaseHelper(registry, environment, clock);
            var globalSettings    = new GlobalSettingsProvider(databaseHelper);
            var olpConfigSource   = new ProgramDataOlpConfigSource(disk);
            var cfgInit           = new OlpConfigInitialiser(clock);
            var olpConfigProvider = new OlpConfigProvider(olpConfigSource, cfgInit);
            var olpConfig         = new OlpConfig(olpConfigProvider, clock);
            var olpSystemSettings = new OlpSystemSettings(globalSettings, databaseHelper, olpConfig, clock);
            var productManager    = new ProductManager(olpSystemSettings, registry, disk);
            var sessionInfo       = new SessionInfoProvider();
            var procController    = new ProcessController();
            var exePaths          = Constants.GetExePaths(registry);
            var processKiller     = new ProcessKiller(databaseHelper, procController, sessionInfo, environment, disk, exePaths);

            // Upgrade worker mode: process an upgrade, and then if successful start the service again
            if (options.Mode == CommandLineOptions.RunMode.UpgradeWorker)
            {
                // Worker mode builds only what the upgrade needs and skips the download, peer and
                // notifier setup that comes below.
                var worker = new UpgradeWorker(olpConfig, processKiller, productManager, disk, clock, registry, procController);
                var result = worker.Upgrade(options.ProductToUpgrade, options.UpgradeWorkerServiceMode);
                try
                {
                    // If the upgrade worker itself upgraded the upgrade service, then it needs to boot it up again
                    var svc = procController.GetServiceByName(Constants.UpgradeServiceName);
                    // The service is started even after a failed upgrade, so the machine is not
                    // left without it. A failure to start returns 1 whatever the upgrade result
                    // was.
                    if (svc.Status != ServiceControllerStatus.Running)
                    {
                        svc.Start();
                    }
                }
                catch (Exception svcEx)
                {
                    Log.Error("Could not start upgrade service: {0}", svcEx);
                    return 1;
                }

                if (!result)
                    return 1;

                return 0;
            }

            var isConsoleMode = (options.Mode == CommandLineOptions.RunMode.Console);
            if (isConsoleMode && options.LogToConsole)
                Ixdevia.Enterprise.OnlinePatch.Log.OnlinePatchTrace.ConsoleLogLevel = TraceEventType.Verbose;

            var errorReportLog = new ErrorReportLog(disk);
            var serviceModeDiscovery = new ServiceModeDiscovery(olpConfig, environment, registry, clock, olpSystemSettings);
            var olsClientProvider = new OlsClientProvider(olpSystemSettings);
            var peerClientProvider = new PeerClientProvider();
            var peerClientManager = new PeerClientManager(environment, peerClientProvider);
            var notifierClientManager = new NotifierClientManager();
            var upgradeClient = new UpgradeClient(peerClientProvider, olpSystemSettings, environment, disk);
            var workerSetup = new UpgradeWorkerSetup(disk, procController);

            // Disposal order matters here: core is disposed before the BITS downloader it depends
            // on.
            using (var bits = new BitsDownloader(disk, Constants.BitsJobInformationFilePath))
            {
                var downloadManager = new DownloadManager(disk, olpConfig, bits);
                var notifierServerProvider = new NotifierServerProvider(olpConfig, notifierClientManager, downloadManager, registry, databaseHelper);
                var peerServerProvider = new PeerServerProvider(olpConfig, notifierClientManager, peerClientManager, environment, disk, databaseHelper);

                using (var core = new UpgraderCore(databaseHelper, disk, clock, environment, procController, registry, sessionInfo, olpConfig,
                    downloadManager, errorReportLog, notifierClientManager, olsClientProvider, peerClientManager,
                    notifierServerProvider, peerServerProvider, olpSystemSettings, processKiller,
                    serviceModeDiscovery, upgradeClient, workerSetup, productManager))
                {

                    if (isConsoleMode)
                    {
                        // Run as a console app
                        return RunInConsole(core) ? 0 : 1;
                    }
                    else
                    {
                        // Run as a service
                        RunAsService(core);
                        // Reached only after the service has stopped and the stop event has been
                        // signalled.
                        return 0;
                    }
                }
            }
        }

        private static bool RunInConsole(UpgraderCore core)
        {
            Console.WriteLine("«Ixdevia Point Of Sale Upgrade Service running. Press 'q' to stop.»");

            // Expose a way of stopping the core as well
            core.StopRequested += (sender, args) => StopEventReceived.Set();

            using (Log.DebugScoped("Starting upgrade service, version {0} ({1})", VersionUtil.GetExeVersion(), VersionUtil.GetExeRevision()))
            {                
                Log.Trace("Current directory set to base directory: {0}", AppDomain.CurrentDomain.BaseDirectory);

                using (Log.DebugScoped("Initialising UpgraderCore"))
                {
                    // Returning false here gives exit code 1 without starting the console reader.
                    if (!core.Initialise())
                        return false;
                }
            }

            // Create a thread to read from the console
            var consoleReaderThread = new OlpThread(context =>
            {
                // A 100 ms poll with KeyAvailable keeps the thread from blocking in ReadKey, so it
                // can notice a stop requested by the core.
                while (!StopEventReceived.WaitOne(100))
                {
                    if (Console.KeyAvailable)
                    {
                        var key = Console.ReadKey();
                        if (key.KeyChar == 'q')
                        {
                            Log.Info("<Stopping due to user pressing 'q'>");
                            Console.WriteLine();
                            StopEventReceived.Set();
                        }
                    }
                }
            });
            consoleReaderThread.Start(core);

            // Now wait for the console reading thread (would have) signalled us it is time to stop
            StopEventReceived.WaitOne();

            // Now wait for that thread to finish, or grumble that we have to cut it off...
            if (!consoleReaderThread.Join(1000))
            {
                Log.Warn("Console reader thread didn't exit cleanly");
            }

            return true;
        }

        private static void RunAsService(UpgraderCore core)
        {
            // ServiceBase.Run blocks until the service control manager stops the service. The wait
            // afterwards covers clean-up that the core signals through StopRequested.
            var service = new UpgraderService(core);

            // Expose an event which will be set when system says it's OK to stop (if no clean up needed) or when 
            // the core has completed its clean up
            core.StopRequested += (sender, args) => StopEventReceived.Set();
            service.StopEvent += () => StopEventReceived.Set();

            // Start as a service
            ServiceBase.Run(service);

            // Wait for signal to stop
            StopEventReceived.WaitOne();
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Fatal("Unhandled exception: {0}", e.ExceptionObject);
            // When the runtime is not already terminating, the process is killed outright, so it
            // does not carry on in an unknown state.
            if (!e.IsTerminating)
                Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Log4Net's file appender will simply fail if we don't have disk access at the moment of initialisation,
        /// and it won't try to open the file later.
        /// </summary>
        private static void WaitForLogFileAccess(IFileSystem disk, string filename)
        {
            // Tries 20 times, 500 ms apart, for about 10 seconds. The file is opened with no
            // sharing, so success shows that no other process has it open. If every attempt fails,
            // startup aborts before logging has been configured.
            for (var i = 0; i < 20; i++)
            {
                try
                {
                    using (disk.FileOpen(filename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                    {
                        return;
                    }
                }
                catch (IOException)
                {
                    Thread.Sleep(500);
                }
            }
            throw new InvalidOperationException("Could not obtain a lock on the log file at "+filename);
        }
    }
}
