/*
 * Restarts the communication server service when its heartbeat timestamp, read from system
 * settings, stops changing. It does this only on the machine whose name or IP string matches the
 * configured host address. The constructor decides once whether this is that machine, and records
 * the starting timestamp and heartbeat interval. Each Check then compares the current timestamp
 * with the last one seen, at most once per three heartbeat intervals. An unchanged value leads to
 * RestartService, limited to one attempt per two minutes, which stops the service if needed and
 * starts it again. Install checks and throttling come from ServiceWatcher.
 */
using System;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;
namespace Ixdevia.Enterprise.OnlinePatch.NotifierWatchdogApplication
{
    internal class CommunicationServiceWatcher : ServiceWatcher
    {
        private const int DefaultHeartbeatIntervalMs = 60000;
        private const int MaximumRestartFrequencyMinutes = 2;
        
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("Watchdog.CommsServiceWatcher", "Watchdog.CommSvc");

        private readonly SystemSettings _systemSettings;
        private readonly int _heartbeatIntervalMs;
        private readonly bool _isServer;

        private DateTime _lastCheck;
        private DateTime _lastWarning;
        private DateTime _lastRestartAttempt;
        /// <summary>
        /// Baseline for the next comparison; it is replaced only when a differing timestamp is
        /// read, so a stalled value stays the baseline.
        /// </summary>
        private string _lastTimestamp = "";

        public CommunicationServiceWatcher(SystemSettings systemSettings, IClock clock) : base(clock, "Ixdevia Communication Server", "Communication Server")
        {
            if (systemSettings == null) throw new ArgumentNullException("systemSettings");

            _systemSettings = systemSettings;
            // IsServerMachine reads _systemSettings, so this call must come after the assignment
            // above.
            _isServer = IsServerMachine();

            _heartbeatIntervalMs = DefaultHeartbeatIntervalMs;

            if (_isServer)
            {
                _lastTimestamp = _systemSettings.CommunicationServerHeartbeatTimeStamp;
                // Seeding _lastCheck with now makes the first comparison wait a full three
                // intervals instead of running on the first pass.
                _lastCheck = clock.UtcNow;

                int heartbeatIntervalSeconds;
                // The setting is in seconds. An unparsable value keeps 60000 ms.
                if (int.TryParse(_systemSettings.CommunicationServerHeartbeatTimeSeconds, out heartbeatIntervalSeconds))
                    _heartbeatIntervalMs = heartbeatIntervalSeconds * 1000;
                else
                    Log.Warn("TryParse error for heartbeat time");
                Log.Info("Comms server heartbeat: {0} ms", _heartbeatIntervalMs);
            }
            else
            {
                Log.Info("Watchdog is not running on server machine - won't check comms server");
            }
        }

        public override void Check()
        {
            if (!_isServer)
                return;

            // With a setting of "60" the interval is 60000 ms, so comparisons run at most every
            // 180000 ms (3 minutes). That gives the service three heartbeats' time to change the
            // timestamp.
            if (!Throttle(ref _lastCheck, _heartbeatIntervalMs * 3))
                return;

            if (!IsInstalled())
            {
                // Not-installed warnings repeat at most every 30 minutes; the default _lastWarning
                // lets the first one through at once.
                if (Throttle(ref _lastWarning, 1800000))
                    Log.Warn("Communication Server Service is not installed");
                return;
            }

            var currentTimestamp = _systemSettings.CommunicationServerHeartbeatTimeStamp;
            // Any difference counts as alive, not only a later value, because the strings are only
            // tested for ordinal equality.
            var isCommServerOk = String.Compare(currentTimestamp, _lastTimestamp, StringComparison.Ordinal) != 0;
            if (isCommServerOk)
            {
                _lastTimestamp = currentTimestamp;
                return;
            }

            // The restart gate is 120000 ms, but comparisons already run only every three
            // intervals, so the effective spacing is whichever is longer.
            if (!Throttle(ref _lastRestartAttempt, MaximumRestartFrequencyMinutes * 60000))
                return;
            
            RestartService();
        }

        private void RestartService()
        {
            try
            {
                Controller.Refresh();
                Log.Info("Comms Server heartbeat time is still {0}, service status: {1}. Expected heartbeat time is {2} ms. Attempting restart.",
                    _lastTimestamp,
                    Controller.Status,
                    _heartbeatIntervalMs);

                // The service is stopped and awaited first because ServiceController.Start throws
                // InvalidOperationException on a service that is already running.
                if (Controller.Status != ServiceControllerStatus.Stopped
                    && Controller.Status != ServiceControllerStatus.StopPending)
                {
                    Controller.Stop();
                    Controller.WaitForStatus(ServiceControllerStatus.Stopped);         
                }

                // When the service is already running or starting, this branch logs instead of
                // calling Start.
                if (Controller.Status != ServiceControllerStatus.Running
                    && Controller.Status != ServiceControllerStatus.StartPending)
                {
                    Controller.Start();
                    Log.Info("Successfully restarted the {0} Service", Description);
                }
                else
                {
                    Log.Info("{0} Service is already running", Description);
                }
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is caught here; other exceptions reach the
                // watcher loop in Program, which logs them.
                Log.Error("Could not restart the {0} service: {1}", Description, ex);
            }
        }

        /// <summary>
        /// True when the configured host address equals the machine name, compared without case, or
        /// one of its IP strings. DNS failures propagate out of the constructor.
        /// </summary>
        private bool IsServerMachine()
        {
            var communicationServerAddress = _systemSettings.CommunicationServerHostAddress;
            var hostName = Dns.GetHostName();
            var hostInfo = Dns.GetHostEntry(hostName);
            return String.Compare(communicationServerAddress, hostName, StringComparison.OrdinalIgnoreCase) == 0
                || hostInfo.AddressList.Any(ip => String.CompareOrdinal(communicationServerAddress, ip.ToString()) == 0);
        }

    }
}
