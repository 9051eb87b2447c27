/*
 * Receives WCF callbacks from the upgrade service and re-raises each one as a .NET event for the
 * notifier to handle, passing the arguments through unchanged. Every callback except the terminal
 * count is logged first. With UseSynchronizationContext false, handlers run on the WCF thread that
 * delivered the call, not the UI thread, so handlers that touch UI must marshal themselves.
 * Reentrant concurrency lets a handler call back into the service while a callback is still in
 * progress.
 */
using System;
using System.ServiceModel;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    [CallbackBehavior(
        UseSynchronizationContext = false,
        ConcurrencyMode = ConcurrencyMode.Reentrant
    )]
    public class UpgradeServiceCallback : INotification
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("NotifierApplication.UpgradeSvcCallback", "UpgradeSvcCallback");

        public event Action Shutdown;

        public event Action StatusChanged;

        public event Action<NotificationMessageCode, Mode, SupportedProduct> ShowPopup;

        public event Action<Mode, SupportedProduct, DateTime> UpgradeInitiated;

        public event Action<int> TerminalConnected;

        public event Action<SupportedProduct> RemoteUpgradeStarted;
        public event Action RemoteUpgradeStopped;

        public void OnStatusChanged()
        {
            Log.Debug("From service: OnStatusChanged");

            // Copying the event to a local before the null check means a handler removed between
            // check and call cannot cause a null invocation; each callback uses this pattern.
            var statusChanged = StatusChanged;
            if (statusChanged != null)
            {
                statusChanged();
            }
        }

        public void ShowUpgradeInitiated(Mode senderMode, SupportedProduct product, DateTime kickoffUtcTime)
        {
            Log.Debug("From service: ShowUpgradeInitiated({0}, {1}, {2})", senderMode, product, kickoffUtcTime);

            var initiated = UpgradeInitiated;
            if (initiated != null)
            {
                // kickoffUtcTime is passed as received; NotificationManager compares it against
                // DateTime.UtcNow.
                initiated(senderMode, product, kickoffUtcTime);
            }
        }

        public void ShowRemoteUpgradeMessage(SupportedProduct productToUpgrade)
        {
            Log.Debug("From service: ShowRemoteUpgradeMessage({0})", productToUpgrade);

            var ruStarted = RemoteUpgradeStarted;

            if (ruStarted != null)
            {
                ruStarted(productToUpgrade);
            }
        }

        public void CloseRemoteUpgradeMessage()
        {
            Log.Debug("From service: CloseRemoteUpgradeMessage()");

            var ruStopped = RemoteUpgradeStopped;

            if (ruStopped != null)
            {
                ruStopped();
            }
        }

        public void ShowTrayPopupMessage(NotificationMessageCode messageCode, Mode senderMode, SupportedProduct product)
        {
            Log.Debug("From service: ShowTrayPopupMessage({0}, {1}, {2})", messageCode, senderMode, product);

            var showPopup = ShowPopup;
            if (showPopup != null)
            {
                showPopup(messageCode, senderMode, product);
            }
        }

        public void ShutdownApplication()
        {
            Log.Debug("From service: ShutdownApplication");

            var shutdown = Shutdown;
            if (shutdown != null)
            {
                shutdown();
            }
        }

        /// <summary>
        /// Unlike the other callbacks this one is not logged, and the count goes to subscribers
        /// unchecked.
        /// </summary>
        public void NotifyTerminalConnected(int count)
        {
            var tc = TerminalConnected;
            if (tc != null)
            {
                tc(count);
            }
        }
    }
}
