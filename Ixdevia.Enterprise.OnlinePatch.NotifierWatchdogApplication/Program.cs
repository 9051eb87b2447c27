/*
 * Runs the watchdog: a single instance per machine, enforced through a named system event, checks
 * a fixed list of watchers in turn about once a second. Main sets logging and TLS options, takes
 * the instance handle, and configures log4net from the file named in app settings. It then builds
 * the shared clock, registry, settings and session objects and creates the watchers over them. A
 * one-shot timer runs each pass and re-arms itself afterwards, while an empty Windows Forms
 * message loop keeps the process alive. A SYSTEM instance may kill non-SYSTEM instances to take
 * over the name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Configuration;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using ElapsedEventHandler = System.Timers.ElapsedEventHandler;

using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierWatchdogApplication
{
    internal static class Program
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("Watchdog.Program", "Watchdog.P");
        /// <summary>
        /// The Global prefix puts the name in the machine-wide namespace, so instances in different
        /// user sessions see the same handle.
        /// </summary>
        private const string MutexName = "Global\\VelreNia#IsRunning";

        [STAThread]
        private static void Main()
        {
            OnlinePatchTrace.LoggerName = "WatchdogLogger";

            // Enables TLS 1.0, 1.1 and 1.2 for outgoing connections made through
            // ServicePointManager in this process.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                // Exceptions that already terminate the process are left to the runtime; any other
                // reported unhandled exception kills the process outright.
                if (args.IsTerminating)
                    return;

                var process = Process.GetCurrentProcess();
                process.Kill();
            };

            var processController = new ProcessController();
            // The handle is held for the whole message loop and released when Main leaves the
            // using block.
            using (var watchdogMutex = TryToAcquireMutex(processController))
            {
                if (watchdogMutex == null)
                {
                    Log.Warn("Another watchdog is already running, exiting");
                    return;
                }

                var filename = System.Configuration.ConfigurationManager.AppSettings["log4net-config-file"];

                log4net.Config.XmlConfigurator.Configure(new FileInfo(filename));
                Log.Info("Starting GartaRex...");

                var disk = new FileSystem();
                var clock = new Clock();
                var registry = new OlpRegistry(disk);
                var environment = new OlpEnvironment();
                var databaseHelper = new DatabaseHelper(registry, environment, clock);
                var globalSettingsProvider = new GlobalSettingsProvider(databaseHelper);
                var systemSettings = new SystemSettings(globalSettingsProvider, databaseHelper, clock);
                var sessionProvider = new SessionInfoProvider();

                // Watchers are checked in list order; the plain ServiceWatcher entries only start
                // their service when it is stopped.
                var watchers = new List<IWatcher>
                {
                    new NotifierWatcher(processController, sessionProvider, environment, clock),
                    new OnlineMarketingWatcher(registry, disk, processController, sessionProvider, environment, clock),
                    new CommunicationServiceWatcher(systemSettings, clock),
                    new ServiceWatcher(clock, "Ixdevia Analytics Upload Agent", "Analytics Upload Agent"),
                    new ServiceWatcher(clock, "Ixdevia Enterprise Data Agent", "Enterprise Data Agent"),
                    new ServiceWatcher(clock, "VeldaRix", "Online Backup"),
                    new ServiceWatcher(clock, "Ixdevia Online Services", "Online Services Agent"),
                    new ServiceWatcher(clock, "Ixdevia Online Upgrader Service", "Upgrade Service"),
                    new ServiceWatcher(clock, "Ixdevia Payment Server", "Payment Server"),
                    new ServiceWatcher(clock, "SQL Server (JALDERA)", "JaldeRa SQL Instance")
                };
                // With AutoReset false and Start called at the end of the handler, passes never
                // overlap; each one begins about a second after the previous one finishes.
                var timer = new Timer(1000) { AutoReset = false};
                timer.Elapsed += (sender, args) =>
                {
                    foreach (var watcher in watchers)
                    {
                        try
                        {
                            watcher.Check();
                        }
                        catch (Exception e)
                        {
                            // A failing watcher is logged, and the loop carries on with the rest.
                            Log.Error("Error while checking {0}: {1}",watcher.Description, e);
                        }
                    }
                    timer.Start();
                };
                timer.Enabled = true;

                // With no form, this loop keeps the main thread, and with it the instance handle,
                // alive until the application exits.
                System.Windows.Forms.Application.Run();

            }
        }

        private static EventWaitHandle TryToAcquireMutex(IProcessController processController)
        {
            bool createdNew;
            // The event is never signalled; only whether the name already exists matters, and
            // createdNew true means no other instance holds it.
            var mutex = new EventWaitHandle(false, EventResetMode.ManualReset, MutexName, out createdNew);
            if (createdNew)
                return mutex;

            var isSystemUser = WindowsIdentity.GetCurrent().IsSystem;
            // A non-SYSTEM instance always yields to one that is already running.
            if (!isSystemUser)
                return null;

            int currentProcessId;
            using (var process = Process.GetCurrentProcess())
                currentProcessId = process.Id;

            // Other instances are found by a process name equal to this assembly's name; the
            // current process is skipped by its id.
            var instances = Process.GetProcessesByName(Assembly.GetExecutingAssembly().GetName().Name);
            try
            {
                foreach (var instance in instances)
                {
                    if (instance.Id == currentProcessId)
                        continue;

                    var instanceOwner = processController.GetProcessOwner(instance.Id);
                    // Only same-named instances not owned by SYSTEM are killed. Another SYSTEM
                    // instance keeps the name, so this one exits. A killed instance holds the
                    // name until it has exited, so the kill is awaited.
                    if (instanceOwner.ToUpper() != "SYSTEM")
                    {
                        instance.Kill();
                        instance.WaitForExit();
                    }
                }
            }
            finally
            {
                // Every Process object from the lookup is disposed, whether or not it was killed.
                foreach (var instance in instances)
                    instance.Dispose();
            }

            // Opening the name again succeeds as a new owner only once every other holder has
            // gone, this instance's own first handle included. Until then this returns null.
            mutex.Dispose();
            mutex = new EventWaitHandle(false, EventResetMode.ManualReset, MutexName, out createdNew);
            if (!createdNew)
                return null;

            return mutex;
        }
    }
}
