/*
 * Keeps one Windows service running, by name. When the service is not installed, each Check
 * returns and logs that fact at most every 30 minutes. Otherwise Check starts the service if its
 * status is Stopped, at most once every 15 seconds. Subclasses reuse Controller, IsInstalled and
 * Throttle, and override Check.
 */
using System;
using System.ServiceProcess;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;
namespace Ixdevia.Enterprise.OnlinePatch.NotifierWatchdogApplication
{
    internal class ServiceWatcher : IWatcher
    {
        protected readonly ServiceController Controller;
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("Watchdog.ServiceWatcher", "Watchdog.Svc");

        private readonly IClock _clock;
        private readonly string _serviceName;
        private DateTime _lastReport;
        private DateTime _lastStartAttempt;

        public string Description { get; private set; }

        public ServiceWatcher(IClock clock,
            string serviceName,
            string description)
        {
            if (clock == null) throw new ArgumentNullException("clock");
            _serviceName = serviceName;
            Description = description;
            _clock = clock;
            Controller = new ServiceController(serviceName);
        }

        public virtual void Check()
        {
            if (!IsInstalled())
            {
                if (Throttle(ref _lastReport, 1800000))
                    Log.Info("Service \"{0}\" is not installed", _serviceName);
                return;
            }

            try
            {

                Controller.Refresh();
                // Paused, pending and running states are left alone; only Stopped triggers a
                // start.
                if (Controller.Status != ServiceControllerStatus.Stopped)
                    return;

                if (!Throttle(ref _lastStartAttempt, 15000))
                    return;

                Controller.Start();
                Log.Info("Successfully started the {0}", Description);
            }
            catch(InvalidOperationException ex)
            {
                Log.Error("Could not start the {0}: {1}", Description, ex);
            }
        }

        protected bool IsInstalled()
        {
            try
            {
                // Reading DisplayName throws InvalidOperationException when no service of this
                // name exists, which serves as the install test.
                var name = Controller.DisplayName;
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The timestamp fields start at DateTime.MinValue, so the first call passes. Example with
        /// 15000 ms and last at t=0 s: a call at t=10 s returns false and leaves last unchanged,
        /// while one at t=15 s returns true and sets last to 15 s.
        /// </summary>
        protected bool Throttle(ref DateTime last, int intervalMs)
        {
            var now = _clock.UtcNow;
            if ((now - last).TotalMilliseconds < intervalMs)
                return false;

            last = now;
            return true;
        }
    }
}
