using System;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Config;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    /// <summary>
    /// State the notifier exposes to console commands and forms. Disposing it ends that state's
    /// use.
    /// </summary>
    public interface INotifierState : IDisposable
    {
        Mode ServerMode { get; }

        /// <summary>
        /// Offers read and write access to the configuration of the application.
        /// </summary>
        /// <seealso cref="ReadOnlyConfig"/>
        IOlpConfig Config { get; }
        /// <summary>
        /// Offers read-only access to the configuration of the application.
        /// </summary>
        /// <seealso cref="Config"/>
        IReadOnlyOlpConfig ReadOnlyConfig { get; }

        UpgraderApplicationStatus ApplicationStatus { get; }
        SupportedProduct ProductToUpgrade { get; }
        string CurrentUpgradeProgress { get; }
        long DownloadedBytes { get; }
        long TotalBytes { get; }
        int ConnectedClients { get; }

        /// <summary>
        /// Called after a state change, so the tray menu shows the current status.
        /// </summary>
        void RefreshContextMenu();

        void ShowMainForm();

        /// <summary>
        /// alreadyDownloaded tells the form whether the download step is still needed.
        /// </summary>
        void ShowNewUpdateForm(bool alreadyDownloaded);
    }
}
