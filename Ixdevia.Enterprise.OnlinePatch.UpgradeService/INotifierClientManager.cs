/*
 * Declares what the upgrade service needs from its notifier clients: registering a notification
 * proxy, pushing status changes and terminal counts, showing tray and upgrade messages, and
 * stopping the tray application.
 */
using System;
using System.Net.NetworkInformation;
using log4net;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public interface INotifierClientManager
    {
        /// <summary>
        /// The bool result tells the caller whether the proxy was accepted.
        /// </summary>
        bool RegisterNotifier(INotification notifierCallerProxy);
        void DistributeStatusChange();
        void SendTerminalCount(int clientCount);
        void ShowTrayPopupMessage(NotificationMessageCode messageCode, Mode server, SupportedProduct product);
        void ShowUpgradeInitiated(Mode server, SupportedProduct product, DateTime kickoffUtcTime);
        bool StopTrayNotifierApplication();
        void ShowRemoteUpgradeInProgress(SupportedProduct productToUpgrade);
        void ClearRemoteUpgradeInProgress();
    }
}
