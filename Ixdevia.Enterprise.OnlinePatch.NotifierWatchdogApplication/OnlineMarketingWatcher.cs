/*
 * Starts the online marketing application in one logged-on user session whenever no process of it
 * is found. When it is missing, the executable is looked up under the installation path read from
 * the registry, at most every five minutes. A missing file is reported at most every 30 minutes.
 * The launch goes to the first non-admin session that has a user name, and every session from the
 * provider is disposed afterwards. There is no service to control here, so the class keeps its own
 * clock-based throttle.
 */
using System;
using System.IO;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierWatchdogApplication
{
    internal class OnlineMarketingWatcher : IWatcher
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("Watchdog.MarketingWatcher", "Watchdog.Marketing");
        private readonly IOlpEnvironment _environment;
        private readonly IOlpRegistry _registry;
        private readonly IFileSystem _disk;
        private readonly IClock _clock;
        private readonly IProcessController _processController;
        private readonly ISessionInfoProvider _sessionProvider;
        private DateTime _lastReport;
        private DateTime _lastStartAttempt;

        public OnlineMarketingWatcher(IOlpRegistry registry,
            IFileSystem disk,
            IProcessController processController,
            ISessionInfoProvider sessionProvider,
            IOlpEnvironment environment,
            IClock clock)
        {
            if (registry == null) throw new ArgumentNullException("registry");
            if (disk == null) throw new ArgumentNullException("disk");
            if (processController == null) throw new ArgumentNullException("processController");
            if (sessionProvider == null) throw new ArgumentNullException("sessionProvider");
            if (environment == null) throw new ArgumentNullException("environment");
            if (clock == null) throw new ArgumentNullException("clock");

            _registry = registry;
            _disk = disk;
            _processController = processController;
            _sessionProvider = sessionProvider;
            _environment = environment;
            _clock = clock;
        }

        public string Description { get { return "Online Marketing"; } }

        public void Check()
        {
            try
            {
                var processes = _processController.GetProcessesByName(Constants.OnlineMarketingAppName);
                // Short-circuiting means Throttle runs only when no process is found, so a running
                // app never updates _lastStartAttempt. Once the app disappears, a start is tried
                // at once if five minutes have passed since the last try.
                if (processes.Length > 0
                    || !Throttle(ref _lastStartAttempt, 300000))
                    return;

                var appFileName = Path.Combine(_registry.IxdeviaInstallationPath, Constants.OnlineMarketingProcessName);
                // The five-minute attempt window is used up even when the file is missing, so the
                // file is looked up again no sooner than five minutes later.
                if (!_disk.FileExists(appFileName))
                {
                    // _lastReport starts at DateTime.MinValue, so the first missing-file warning
                    // is written at once.
                    if ((_clock.UtcNow - _lastReport).TotalMinutes > 30)
                    {
                        Log.Warn("Could not start the Online Marketing application, file not found: {0}", appFileName);
                        _lastReport = _clock.UtcNow;
                    }

                    return;
                }

                // The lambda runs at most once, with the chosen session, which
                // WithMostAppropriateSession disposes after the lambda returns, so it must not be
                // kept.
                WithMostAppropriateSession(session =>
                {
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = appFileName,
                        WorkingDirectory = _registry.IxdeviaInstallationPath
                    };

                    var process = _processController.CreateProcessForUser(startInfo, session);
                    if (process != null)
                        Log.Info("Successfully started Online Marketing Application for user \"{0}\"", session.UserName);
                    else
                        Log.Warn("Could not start Online Marketing Application for user \"{0}\"", session.UserName);

                    if (process != null)
                        process.Dispose();
                });
            }
            catch (Exception)
            {
                // The failure is logged without its details; later passes retry under the same
                // five-minute throttle.
                Log.Error("Could not start the Online Marketing application");
            }
        }

        private void WithMostAppropriateSession(Action<ISessionInfo> action)
        {
            // Sessions are taken in provider order, so the chosen one is the first non-admin
            // session that has a user name.
            var allSessions = _sessionProvider.GetSessionList(_environment.LocalMachineName);
            try
            {
                foreach (var session in allSessions)
                {
                    if (session.AccountType == UserAccountType.AdminUser
                        || String.IsNullOrEmpty(session.UserName))
                        continue;

                    action(session);
                    return;
                }

                // Reached only when the list is empty or every session was skipped.
                Log.Warn("No appropriate logged on user could be found to run the Online Marketing application");
            }
            finally
            {
                foreach (var session in allSessions)
                    session.Dispose();
            }
        }

        /// <summary>
        /// Same rule as ServiceWatcher.Throttle: it passes once intervalMs have elapsed since last,
        /// and only then records now.
        /// </summary>
        private bool Throttle(ref DateTime last, int intervalMs)
        {
            var now = _clock.UtcNow;
            if ((now - last).TotalMilliseconds < intervalMs)
                return false;

            last = now;
            return true;
        }
    }
}
