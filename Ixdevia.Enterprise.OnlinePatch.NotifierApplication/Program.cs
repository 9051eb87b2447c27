/*
 * Starts the tray notifier process. In an interactive session it sets up logging, the TLS
 * protocols and a fatal-exception handler, then passes two delegates to a named-mutex helper: one
 * shows the "application opened" message, and the other builds the object graph and runs the
 * Windows Forms message loop. Any exception that escapes start-up is logged and gives exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using log4net.Config;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.BITS;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;
using Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug;
using Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Properties;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    static class Program
    {
        /// <summary>
        /// The "Local\" prefix puts the named mutex in the current session's namespace, so it is
        /// scoped to that session and not machine-wide.
        /// </summary>
        private const string MutexName = "Local\\NotificationApplication";

        readonly static OnlinePatchTrace Log = new OnlinePatchTrace("NotifierApplication.Program", "NotifierApplication.P");

        [STAThread]
        static int Main(string[] args)
        {
            OnlinePatchTrace.LoggerName = "NotifierLogger";

            // A non-interactive session has no desktop to show the tray icon, so the process exits
            // at once with success. Mono always reports false here, so there it is not asked.
            if (!Environment.UserInteractive && Type.GetType("Mono.Runtime") == null)
            {
                return 0;
            }

            // This is set before any BITS code runs, so BITS tracing goes through the same trace
            // type as the rest of the process.
            BITS.Logger.TracerFactoryFunc = OnlinePatchTrace.BitsFactory;

            // Trigger Culture for non user assembly strings
            TrayNotifierMessages.Culture = Thread.CurrentThread.CurrentCulture;

            // This is an assignment, so it replaces whatever protocol set was there before; after
            // it only TLS 1.0, 1.1 and 1.2 are enabled.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                | SecurityProtocolType.Tls11
                | SecurityProtocolType.Tls12;

            // The handler is attached before any further start-up work, so a terminating exception
            // from that point on is logged as fatal.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // So that we can remote into the App with DbgView we need to use Log4Net instead of Trace Switches
            string log4NetConfigFile = ConfigurationManager.AppSettings["log4net-config-file"];
            XmlConfigurator.Configure(new FileInfo(log4NetConfigFile));

            try
            {
                // The exit code of whichever delegate runs becomes the process exit code.
                return InterprocessHandover.WithMutex(
                    MutexName,
                    () =>
                    {
                        FrmMessage.Show(Strings.Get("ApplicationOpened"), MessageButtons.OK);
                        return 0;
                    },
                    () => RunNotifier(args));
            }
            catch (Exception ex)
            {
                Log.Error("Exception occured while starting Notification application: {0}", ex);
                return 1;
            }
        }

        private static int RunNotifier(IEnumerable<string> args)
        {
            using (Log.LogicalOp("OlpNotifier - Version {0} ({1})", VersionUtil.GetExeVersion(), VersionUtil.GetExeRevision()))
            {
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

                // Any one of the four flags, in single- or double-dash form, makes the notifier
                // use the mock state in place of the real notification.
                bool debug = args.Any(x => x == "-uitest" || x == "--uitest" || x == "-debug" || x == "--debug");

                // Each constructor below takes objects built on earlier lines, so the lines must
                // keep this order.
                var fileSystem = new FileSystem();
                var clock = new Clock();
                var registry = new OlpRegistry(fileSystem);
                var environment = new OlpEnvironment();
                var callback = new UpgradeServiceCallback();
                var communicator = new ServiceCommunicator(callback);
                var databaseHelper = new DatabaseHelper(registry, environment, clock);
                var settings = new GlobalSettingsProvider(databaseHelper);
                var configSource = new ProgramDataOlpConfigSource(fileSystem);
                var configInitialiser = new OlpConfigInitialiser(clock);
                var configProvider = new OlpConfigProvider(configSource, configInitialiser);
                var config = new OlpConfig(configProvider, clock);

                var systemSettings = new OlpSystemSettings(settings, databaseHelper, config, clock);
                INotifierState state = debug ?
                    (INotifierState)new MockNotifierState(fileSystem, clock) :
                    new Notification(systemSettings, callback, communicator, registry, databaseHelper, databaseHelper);
                // The state object lives as long as the message loop and is disposed once Run
                // returns.
                using (state)
                {
                    // With no form passed in, Run keeps looping until the application is told to
                    // exit, and only then does 0 come back.
                    System.Windows.Forms.Application.Run();
                    return 0;
                }
            }
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Non-terminating exceptions return at once. Terminating ones are logged as fatal and
            // then end the process.
            if (!e.IsTerminating)
            {
                return;
            }

            try
            {
                Log.Fatal("Unhandled exception received, terminating process: {0}", e.ExceptionObject);
            }
            // We expect that no code in the Log.Fatal call path will throw any exceptions, but just in case
            finally
            {
                // Kill sits in finally, so the process ends even if the fatal log call throws.
                Process.GetCurrentProcess().Kill();
            }
        }
    }
}
