/*
 * Keeps the notifier application running while the upgrade service is running. At most once a
 * minute it lists notifier processes, kills one owned by SYSTEM, and starts missing copies. When
 * the watchdog itself runs as SYSTEM, it launches a copy into every logged-on non-admin session
 * that has none; otherwise it launches one for the current user. The inherited Controller points
 * at the upgrade service and is only read, never started, because Check is overridden. Process
 * listing, owner lookup and launching go through IProcessController, and sessions come from
 * ISessionInfoProvider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using Process = System.Diagnostics.Process;

using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;
namespace Ixdevia.Enterprise.OnlinePatch.NotifierWatchdogApplication
{
    internal class NotifierWatcher : ServiceWatcher
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("Watchdog.NotifierWatcher", "Watchdog.Notifier");
        private readonly IProcessController _processController;
        private readonly ISessionInfoProvider _sessionProvider;
        private readonly IOlpEnvironment _environment;

        private DateTime _lastCheck;

        public NotifierWatcher(IProcessController processController,
            ISessionInfoProvider sessionProvider,
            IOlpEnvironment environment,
            IClock clock)
            : base(clock, Constants.UpgradeServiceName, "Notifier")
        {
            if (processController == null) throw new ArgumentNullException("processController");
            if (sessionProvider == null) throw new ArgumentNullException("sessionProvider");
            if (environment == null) throw new ArgumentNullException("environment");

            _processController = processController;
            _sessionProvider = sessionProvider;
            _environment = environment;
        }

        public override void Check()
        {
            try
            {
                Controller.Refresh();
                // Nothing happens while the upgrade service is not running, and the one-minute
                // throttle is only consumed once it is.
                if (Controller.Status != ServiceControllerStatus.Running)
                    return;

                if (!Throttle(ref _lastCheck, 60000))
                    return;

                var notifierProcesses = _processController.GetProcessesByName(Constants.NotifierAppName);

                if (notifierProcesses.Length > 0)
                {
                    // At most one SYSTEM-owned copy is killed per pass; the list is reloaded so
                    // that the killed process is not counted as running.
                    if(KillNotifierAppForSystemUser(notifierProcesses)) //killed so reload list.
                        notifierProcesses = _processController.GetProcessesByName(Constants.NotifierAppName);
                }
                  
                // The identity of this watchdog process picks the launch mode: as SYSTEM it
                // launches per session through CreateProcessForUser, otherwise it starts a plain
                // process as itself.
                var isRunningAsSystem = WindowsIdentity.GetCurrent().IsSystem;
                if (isRunningAsSystem)
                {
                    StartNotifierForLoggedInUsers(notifierProcesses);
                }
                else
                {
                    StartNotifierForCurrentUser(notifierProcesses);
                }
            }
            catch (InvalidOperationException)
            {
                Log.Error("Upgrade service not found or could not start the Notification application");
            }
            catch (ArgumentNullException)
            {
                Log.Error("Upgrade service not found or could not start the Notification application");
            }
            catch (Win32Exception)
            {
                Log.Error("Upgrade service not found or could not start the Notification application");
            }
            
        }

        private void StartNotifierForCurrentUser(IProcess[] notifierProcesses)
        {
            // The owner list is fetched only when some notifier exists; a current user who already
            // owns one gets no second copy.
            if (notifierProcesses.Length > 0)
            {
                var owners = _processController.GetProcessOwners(Constants.NotifierProcessName);
                if (owners.Contains(Environment.UserName))
                    return;
            }

            using (var process = _processController.Create(BuildNotifierStartInfo()))
            {
                process.Start();
            }
            Log.Info("Successfully started Notifier Application for user \"{0}\"", Environment.UserName);
        }

        private void StartNotifierForLoggedInUsers(IProcess[] notifierProcesses)
        {
            // With no notifier running, the owner list is empty, so every eligible session gets a
            // copy.
            var owners = notifierProcesses.Length > 0 ? _processController.GetProcessOwners(Constants.NotifierProcessName) : new List<string>();
            var allSessions = _sessionProvider.GetSessionList(_environment.LocalMachineName);
            try
            {
                foreach (var session in allSessions)
                {
                    // Admin sessions, sessions without a user name, and users already running a
                    // notifier are skipped.
                    if (session.AccountType == UserAccountType.AdminUser
                        || String.IsNullOrEmpty(session.UserName)
                        || owners.Contains(session.UserName))
                        continue;

                    var startInfo = BuildNotifierStartInfo();
                    // A null result means the launch failed; it is logged as a warning and the
                    // loop moves on to the next session.
                    var process = _processController.CreateProcessForUser(startInfo, session);
                    try
                    {
                        if (process != null)
                            Log.Info("Successfully started Notifier Application for user \"{0}\"", session.UserName);
                        else
                            Log.Warn("Could not start Notifier Application for user \"{0}\"", session.UserName);
                    }
                    finally
                    {
                        if (process != null)
                            process.Dispose();
                    }
                }
            }
            finally
            {
                // Every session is disposed here, even when a launch throws, because this method
                // obtained the list.
                foreach (var session in allSessions)
                    session.Dispose();
            }
        }

        private static ProcessStartInfo BuildNotifierStartInfo()
        {
            // The notifier executable is looked for in the folder of this assembly, which also
            // becomes its working directory.
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            var appPath = Path.GetDirectoryName(assemblyLocation);
            var appFileName = Path.Combine(appPath, Constants.NotifierProcessName);

            return new ProcessStartInfo
            {
                FileName = appFileName,
                WorkingDirectory = appPath
            };
        }

        private bool KillNotifierAppForSystemUser(IEnumerable<IProcess> notifierProcesses)
        {
            foreach (var notifierProcess in notifierProcesses)
            {
                var notifierProcessOwner = _processController.GetProcessOwner(notifierProcess.Id);
                // The owner name is upper-cased before the comparison, so any casing of SYSTEM
                // matches.
                if (notifierProcessOwner.ToUpper() == "SYSTEM")
                {
                    notifierProcess.Kill();
                    Log.Info("Successfully killed Notifier Application for user \"{0}\"", notifierProcessOwner);
                    // Waiting up to 1000 ms gives the killed process time to exit before the
                    // caller reloads the list; the method returns after the first match.
                    notifierProcess.WaitForExit(1000);
                    return true;
                }
            }
            return false;
        }
    }
}
