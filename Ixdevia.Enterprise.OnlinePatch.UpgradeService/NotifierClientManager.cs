/*
 * Keeps the registered tray notifier clients and sends each one messages such as popups, shutdown
 * requests, terminal counts and status changes. Every message goes through Distribute, which calls
 * each client and drops clients whose channel is disposed or aborted. The counts in the logs are
 * taken after that pruning.
 */
using System;
using System.ServiceModel;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public class NotifierClientManager : INotifierClientManager
    {
        private static readonly OnlinePatchTrace Log
            = new OnlinePatchTrace("UpgradeService.NotifierClientManager", "NotifyClientMgr");

        /// <summary>
        /// Registered client callbacks; Distribute removes dead ones while it walks the collection.
        /// </summary>
        private readonly SyncCollection<INotification> _notifierCallbackChannels
            = new SyncCollection<INotification>();

        /// <summary>
        /// The bool comes straight from SyncCollection.Add.
        /// </summary>
        public bool RegisterNotifier(INotification notifierCallerProxy)
        {
            return _notifierCallbackChannels.Add(notifierCallerProxy);
        }

        private void Distribute(string description, Action<INotification> func)
        {
            // The predicate's return value decides removal: true only for disposed or aborted
            // channels; other errors are logged and the client is kept.
            _notifierCallbackChannels.RemoveWhere(notifier =>
            {
                try
                {
                    func(notifier);
                    return false;
                }
                catch (ObjectDisposedException) { return true; }
                catch (CommunicationObjectAbortedException) { return true; }
                catch (Exception ex)
                {
                    // The client stays registered, so it is tried again on the next message.
                    Log.Error("Failed to {0}: {1} ({2})", description, ex.Message, ex.GetType().Name);
                    return false;
                }
            });
        }

        public void ShowTrayPopupMessage(NotificationMessageCode messageCode, Mode senderMode, SupportedProduct product)
        {
            Distribute("show tray popup message",
                notifier => { notifier.ShowTrayPopupMessage(messageCode, senderMode, product); });

            Log.Debug("Sent notification {0} to {1} notifier clients", messageCode, _notifierCallbackChannels.Count);
        }

        public void ShowUpgradeInitiated(Mode senderMode, SupportedProduct product, DateTime kickoffUtcTime)
        {
            Distribute("show tray popup message",
                notifier => { notifier.ShowUpgradeInitiated(senderMode, product, kickoffUtcTime); });

            Log.Debug("Sent upgrade initiated notification for {0} at {1} to {2} notifier clients",
                product, kickoffUtcTime, _notifierCallbackChannels.Count);
        }

        public bool StopTrayNotifierApplication()
        {
            Distribute("shut down notifier", notifier => { notifier.ShutdownApplication(); });

            Log.Debug("Sent shutdown message to {0} notifier clients", _notifierCallbackChannels.Count);

            // True means at least one client was still registered after disposed or aborted
            // channels were pruned.
            return _notifierCallbackChannels.Count > 0;
        }

        public void ShowRemoteUpgradeInProgress(SupportedProduct productToUpgrade)
        {
            Distribute("show remote upgrade popup",
                notifier => { notifier.ShowRemoteUpgradeMessage(productToUpgrade); });

            Log.Debug("Sent remote upgrade message to {0} notifier clients", _notifierCallbackChannels.Count);
        }

        public void ClearRemoteUpgradeInProgress()
        {
            Distribute("close remote upgrade popup",
                notifier => { notifier.CloseRemoteUpgradeMessage(); });

            Log.Debug("Sent remote upgrade message to {0} notifier clients", _notifierCallbackChannels.Count);
        }

        public void SendTerminalCount(int count)
        {
            Distribute("send terminal count",
                notifier => { notifier.NotifyTerminalConnected(count); });
        }

        public void DistributeStatusChange()
        {
           Distribute("distribute status change",
                notifier => { notifier.OnStatusChanged(); });
        }
    }
}
