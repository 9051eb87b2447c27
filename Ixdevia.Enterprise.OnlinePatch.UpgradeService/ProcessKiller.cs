/*
 * Keeps a set of programs shut on a background thread and later brings them back. Start filters
 * the list, resets the shared state, drops pooled database connections and launches KillLoop; Stop
 * signals the event and joins the thread. KillLoop, through StopService and KillProcesses, records
 * in _wasRunning what it found running, under _syncRoot. RestartProcesses, ShouldStart and
 * StartInUserSessions then read that record. Stop must come before RestartProcesses, or the loop
 * would close the restarted programs again within a second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    /// <summary>
    /// While started, keeps a product's programs closed: every second it stops each program's
    /// service and kills its processes, and records what was running. RestartProcesses then starts
    /// the programs again as each one's PostUpgradeAction says. The program running the killer is
    /// never closed.
    /// </summary>
    public class ProcessKiller : IProcessKiller
    {
        /// <summary>
        /// The pause between sweeps, so a program that comes back is closed again within about a
        /// second plus the length of a sweep.
        /// </summary>
        private const int KillIntervalMs = 1000;
        /// <summary>
        /// Caps the wait after each kill. The wait's result is not checked, so a slow exit only
        /// delays the sweep.
        /// </summary>
        private const int ExitWaitMs = 5000;
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.ProcessKiller", "PKiller");

        /// <summary>
        /// Guards _programs and _wasRunning, which both the killer thread and the callers of Start
        /// and RestartProcesses touch.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly IDatabaseHelper _database;
        private readonly IProcessController _processController;
        private readonly ISessionInfoProvider _sessionProvider;
        private readonly IOlpEnvironment _environment;
        private readonly IFileSystem _disk;
        private readonly string[] _exePaths;
        /// <summary>
        /// Stop sets this event to end KillLoop. Start resets it before the new thread begins, so
        /// the signal left by the last Stop does not end the new loop after one sweep.
        /// </summary>
        private readonly ManualResetEvent _stopRequested = new ManualResetEvent(false);

        /// <summary>
        /// Each program seen running since Start, with the sessions its processes ran in.
        /// </summary>
        private readonly Dictionary<TargetProgram, HashSet<int>> _wasRunning = new Dictionary<TargetProgram, HashSet<int>>();
        /// <summary>
        /// Empty until Start runs, so RestartProcesses called before any Start restarts nothing.
        /// </summary>
        private IList<TargetProgram> _programs = new TargetProgram[0];
        private Mode _serviceMode;
        private bool _isRemoteUpgrade;
        private OlpThread _killerThread;

        public ProcessKiller(IDatabaseHelper database, IProcessController processController, ISessionInfoProvider sessionProvider,
            IOlpEnvironment environment, IFileSystem disk, string[] exePaths)
        {
            if (database == null)
                throw new ArgumentNullException("database");
            if (processController == null)
                throw new ArgumentNullException("processController");
            if (sessionProvider == null)
                throw new ArgumentNullException("sessionProvider");
            if (environment == null)
                throw new ArgumentNullException("environment");
            if (disk == null)
                throw new ArgumentNullException("disk");
            if (exePaths == null)
                throw new ArgumentNullException("exePaths");

            _database = database;
            _processController = processController;
            _sessionProvider = sessionProvider;
            _environment = environment;
            _disk = disk;
            _exePaths = exePaths;
        }

        public void Start(IList<TargetProgram> productRelatedExes, Mode serviceMode, bool isRemoteUpgrade)
        {
            if (productRelatedExes == null)
                throw new ArgumentNullException("productRelatedExes");

            // Any earlier killer thread is stopped and joined first, so two loops never run at
            // once and no old thread races the state reset below.
            Stop();
            using (Log.DebugScoped("Start killing {0} programs ({1}, remote: {2})", productRelatedExes.Count, serviceMode, isRemoteUpgrade))
            {
                lock (_syncRoot)
                {
                    string ownName;
                    // Takes the current process's own name out of the list, so the killer never
                    // kills its host. The compare ignores case, so an entry spelled with other
                    // capitals is removed too.
                    using (var self = _processController.GetCurrentProcess())
                    {
                        ownName = self.ProcessName;
                    }
                    _programs = productRelatedExes.Where(p => !string.Equals(p.ExeName, ownName, StringComparison.OrdinalIgnoreCase)).ToList();
                    _serviceMode = serviceMode;
                    _isRemoteUpgrade = isRemoteUpgrade;
                    // Recording starts afresh on each Start, so ShouldStart counts only programs
                    // seen running since this Start.
                    _wasRunning.Clear();
                }

                // Pooled connections of this process would hold the database open for the installer.
                _database.KillDbConnections();

                _stopRequested.Reset();
                _killerThread = new OlpThread(KillLoop) { Name = "ProcessKiller" };
                _killerThread.Start();
            }
        }

        public void Stop()
        {
            // The thread is read once. With no thread, Stop returns at once, so calling it twice
            // or before Start does nothing.
            var thread = _killerThread;
            if (thread == null)
                return;

            _stopRequested.Set();
            // Join waits for the current sweep to end, which can take several ExitWaitMs waits if
            // many processes are slow to exit.
            thread.Join();
            _killerThread = null;
            Log.Debug("Stopped killing programs");
        }

        public void RestartProcesses()
        {
            List<TargetProgram> programs;
            lock (_syncRoot)
            {
                // The filter runs under the lock because ShouldStart reads _wasRunning; the starts
                // themselves run outside the lock.
                programs = _programs.Where(ShouldStart).ToList();
            }

            foreach (var program in programs)
            {
                try
                {
                    // A program with a service name is restarted only as a service, an interactive
                    // one goes into user sessions, and any other one is started directly.
                    if (program.ServiceName != null)
                        StartService(program);
                    else if (program.IsUserInteractive)
                        StartInUserSessions(program);
                    else
                        StartProgram(program);
                }
                catch (Exception ex)
                {
                    // One program that cannot be started must not keep the others closed.
                    Log.Error("Could not restart {0}: {1}", program.ExeName, ex.Message);
                }
            }
        }

        /// <summary>
        /// StartIfRunningBeforeUpgrade is also the rule for AlwaysStartOnServer off the server and for
        /// AlwaysStartExceptAfterRemote after a remote upgrade.
        /// </summary>
        private bool ShouldStart(TargetProgram program)
        {
            // For example, an AlwaysStartOnServer program in a non-server mode stays closed unless
            // it was seen running since Start; if it was seen in any session, it comes back.
            switch (program.Action)
            {
                case PostUpgradeAction.NeverStart:
                    return false;
                case PostUpgradeAction.AlwaysStart:
                    return true;
                case PostUpgradeAction.AlwaysStartOnServer:
                    return _serviceMode == Mode.Server || _wasRunning.ContainsKey(program);
                case PostUpgradeAction.AlwaysStartExceptAfterRemote:
                    return !_isRemoteUpgrade || _wasRunning.ContainsKey(program);
                default:
                    return _wasRunning.ContainsKey(program);
            }
        }

        private void KillLoop()
        {
            // The do-while runs its first sweep at once. WaitOne returns true once Stop sets the
            // event, which ends the loop; otherwise it returns false after the interval and the
            // next sweep runs.
            do
            {
                List<TargetProgram> programs;
                lock (_syncRoot)
                {
                    // Works on a copy, so the lock is not held while services are stopped and
                    // processes killed.
                    programs = _programs.ToList();
                }

                foreach (var program in programs)
                {
                    try
                    {
                        if (program.ServiceName != null)
                            StopService(program);
                        KillProcesses(program);
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged at debug level and tried again on the next sweep, so
                        // one program that cannot be closed does not hold up the others.
                        Log.Debug("Could not close {0}: {1}", program.ExeName, ex.Message);
                    }
                }
            }
            while (!_stopRequested.WaitOne(KillIntervalMs));
        }

        private void StopService(TargetProgram program)
        {
            using (var service = _processController.GetServiceByName(program.ServiceName))
            {
                service.Refresh();
                // A service that is already stopped or stopping is neither recorded nor stopped
                // again.
                if (service.Status == ServiceControllerStatus.Stopped || service.Status == ServiceControllerStatus.StopPending)
                    return;

                // Records the program, with -1 in place of a session id, before stopping it. A
                // service whose Stop throws therefore still counts as running before and is
                // restarted later.
                Record(program, -1);
                service.Stop();
                Log.Info("Stopped service \"{0}\"", program.ServiceName);
            }
        }

        private void KillProcesses(TargetProgram program)
        {
            foreach (var process in _processController.GetProcessesByName(program.ExeName))
            {
                using (process)
                {
                    // Recorded before Kill, so a process that cannot be killed still marks its
                    // program as running and keeps its session.
                    Record(program, process.SessionId);
                    process.Kill();
                    process.WaitForExit(ExitWaitMs);
                    Log.Info("Killed {0} [PID {1}] in session {2}", program.ExeName, process.Id, process.SessionId);
                }
            }
        }

        private void Record(TargetProgram program, int sessionId)
        {
            lock (_syncRoot)
            {
                HashSet<int> sessions;
                // The first record for a program creates its set, and later records add to it. The
                // set drops repeats, so three kills in session 2 leave {2}.
                if (!_wasRunning.TryGetValue(program, out sessions))
                    _wasRunning[program] = sessions = new HashSet<int>();
                sessions.Add(sessionId);
            }
        }

        private void StartService(TargetProgram program)
        {
            using (var service = _processController.GetServiceByName(program.ServiceName))
            {
                service.Refresh();
                // A service that is running or starting is left alone, because
                // ServiceController.Start on a running service throws.
                if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
                    return;

                service.Start();
                Log.Info("Started service \"{0}\"", program.ServiceName);
            }
        }

        /// <summary>
        /// A program that has to start anyway goes to every user session; one that only comes back
        /// goes to the sessions it ran in. Admin programs ask for the session's elevated token.
        /// </summary>
        private void StartInUserSessions(TargetProgram program)
        {
            var startInfo = BuildStartInfo(program);
            HashSet<int> ranIn;
            lock (_syncRoot)
            {
                _wasRunning.TryGetValue(program, out ranIn);
            }
            // anySession is true only when the program was never seen running and its action is
            // not StartIfRunningBeforeUpgrade. For example, an AlwaysStart program seen in
            // sessions {1,3} goes back only to sessions 1 and 3, while one never seen goes to
            // every user session.
            var anySession = program.Action != PostUpgradeAction.StartIfRunningBeforeUpgrade && ranIn == null;

            var sessions = _sessionProvider.GetSessionList(_environment.LocalMachineName);
            try
            {
                foreach (var session in sessions)
                {
                    // Sessions with no user name, and system-account sessions, are skipped.
                    if (string.IsNullOrEmpty(session.UserName) || session.AccountType == UserAccountType.SystemUser)
                        continue;
                    if (!anySession && !ranIn.Contains(session.SessionId))
                        continue;

                    // Admin start needs an admin program and either ForceAccountType or an admin
                    // user in that session. For example, an admin program without ForceAccountType
                    // starts normally for a standard user.
                    var asAdmin = program.AccountType == UserAccountType.AdminUser
                        && (program.ForceAccountType || session.AccountType == UserAccountType.AdminUser);
                    var process = asAdmin
                        ? _processController.CreateProcessForUserAsAdmin(startInfo, session)
                        : _processController.CreateProcessForUser(startInfo, session);
                    // A null process means the start failed in that session. It is logged and the
                    // remaining sessions are still tried.
                    if (process == null)
                    {
                        Log.Warn("Could not start {0} for user \"{1}\"", program.ExeName, session.UserName);
                        continue;
                    }
                    process.Dispose();
                    Log.Info("Started {0} for user \"{1}\"{2}", program.ExeName, session.UserName, asAdmin ? " as admin" : "");
                }
            }
            finally
            {
                // Every session in the list is disposed in finally, including skipped ones and
                // those left when a start throws.
                foreach (var session in sessions)
                    session.Dispose();
            }
        }

        private void StartProgram(TargetProgram program)
        {
            using (var process = _processController.Create(BuildStartInfo(program)))
            {
                process.Start();
                Log.Info("Started {0} [PID {1}]", program.ExeName, process.Id);
            }
        }

        /// <summary>
        /// The program is looked for in the exe folders in order; it starts in its own folder.
        /// </summary>
        private ProcessStartInfo BuildStartInfo(TargetProgram program)
        {
            // The first folder that holds the exe wins; if two folders both hold it, the copy in
            // the earlier folder starts.
            foreach (var folder in _exePaths)
            {
                var path = Path.Combine(folder, program.ExeName + ".exe");
                if (_disk.FileExists(path))
                    return new ProcessStartInfo { FileName = path, WorkingDirectory = folder };
            }
            // When no folder holds it, this throws, and RestartProcesses catches and logs the
            // error for this program only.
            throw new FileNotFoundException(string.Format("{0}.exe is in none of {1}", program.ExeName, string.Join(", ", _exePaths)));
        }
    }
}
