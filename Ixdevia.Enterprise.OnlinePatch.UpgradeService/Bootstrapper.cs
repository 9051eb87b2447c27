using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.ServiceModel;
using log4net;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.BITS;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.OnlineUpgradeServiceFault;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchStatusCodeContract;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.UpgradeStatusContract;


namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    /// <summary>
    /// Supplies what the upgrade service needs to know about the locally installed product, such as
    /// its version, serial number and the programs to stop during installation.
    /// </summary>
    public interface IProductProvider
    {
        bool HasProduct { get; }
        bool IsDatabaseLockRequired { get; }
        bool AlwaysAutoDownload { get; }
        bool AlwaysAutoInstall { get; }
        SupportedProduct ProductType { get; }
        /// <summary>
        /// Version that the online server compares against when looking for a newer patch.
        /// </summary>
        Version InstalledVersion { get; }
        /// <summary>
        /// Programs that must be stopped before the installer runs and may be restarted afterwards.
        /// </summary>
        IList<TargetProgram> ProductRelatedExes { get; }
        string SerialNumber { get; }
        string ChallengeCode { get; }
    }

    /// <summary>
    /// Wraps talks with the online patch server, so the rest of the service never calls it
    /// directly.
    /// </summary>
    public interface ICommunicationsProvider
    {
        /// <summary>
        /// Returns whether a patch was found; upgradeChecked is passed by ref so the caller learns
        /// whether a check actually took place, even when no patch is returned.
        /// </summary>
        bool GetPatch(SupportedProduct product, Version currentVersion, string serialNumber, bool userInitiated, ref bool upgradeChecked);
        void SendUpgradeInitiatedNotification(SupportedProduct productToUpgrade, DateTime kickoffUtcTime);
        /// <summary>
        /// userInitiated separates a download the user asked for from a scheduled one.
        /// </summary>
        bool DownloadInstallerPackage(SupportedProduct product, bool userInitiated);
        bool FinishDownloading(SupportedProduct product);
        bool HasPendingUpgrade(SupportedProduct productToUpgrade, Version installedVersion);
    }

    public interface IServiceHostController
    {
        void Close();
        CommunicationState State { get; }
    }

    /// <summary>
    /// Calls the server terminal makes to client terminals, and that clients make back to the
    /// server terminal.
    /// </summary>
    public interface IUpgradeClient
    {
        byte[] GetConfigurationFile();
        /// <summary>
        /// Copies the named installer package into tmpFilename; returns false when the file could
        /// not be fetched.
        /// </summary>
        bool GetInstallerPackageFile(string packageFileName, string tmpFilename);
        void BeginBroadcastStopKillerThread();
        void RegisterClientTerminal(string localMachineIpAddress);
        void PrepareTerminalsForUpgrade(SupportedProduct productToUpgrade, DateTime kickoffTimeUtc);
        void BeginBroadcastStartKillerThread(SupportedProduct productToUpgrade); 
        /// <summary>
        /// Follows the Try pattern: newPatchDetails holds a value only when true is returned.
        /// </summary>
        bool TryCheckForUpdatesFromServerTerminal(SupportedProduct product, Version currentVersion, out NewPatchDetails newPatchDetails);
        /// <summary>
        /// Returns false when the status could not be delivered, so the caller decides whether to
        /// retry or drop it.
        /// </summary>
        bool TryReportUpgradeStatus(UpgraderApplicationStatus applicationStatus, string installerError, string databaseError, int patchDetailsId, string terminalName);
    }

    public enum DownloadCompletionStatus
    {
        InProgress,
        Failed,
        Success
    }

    /// <summary>
    /// Disposing a download manager releases the transfer it owns, so each one should be disposed
    /// after its download ends.
    /// </summary>
    public interface IDownloadManager : IDisposable
    {
        SupportedProduct Product { get; }
        DownloadStatus DownloadStatus { get; }
        bool InProgress { get; }
        long DownloadedBytes { get; }
        long TotalBytes { get; }

        //Method to start staging and downloading
        bool Start(string filename, string uri, string checksum, SupportedProduct product);

        //Sometimes the stage can take a long time, this will reduce the level of priority for CPU cycle. This will avoid impact other applications
        void Pause();

        //Method to resume the staging/downloading that was paused previously.
        void Resume();

        //Method to cancel the current staging process.
        void Cancel();

        /// <summary>
        /// InProgress means the transfer has not finished yet and this should be called again
        /// later.
        /// </summary>
        DownloadCompletionStatus TryToComplete();
        event EventHandler<EventArgs> Progress;
        event EventHandler<EventArgs> StatusChanged;
    }

    /// <summary>
    /// Tells the process killer whether to restart the stopped programs once the upgrade is over.
    /// </summary>
    public enum PostUpgradeAction
    {
        StartIfRunningBeforeUpgrade,
        NeverStart,
        AlwaysStart,
        AlwaysStartOnServer,
        AlwaysStartExceptAfterRemote
    }

    /// <summary>
    /// Defines contract of interface to manage multithreaded processes
    /// </summary>
    public interface IProcessKiller
    {
        /// <summary>
        /// Starts process killing threads.
        /// </summary>
        /// <param name="isRemoteUpgrade">UpgradeProcessKiller defers doing login of exiting all process until exiting is confirmed, for everyday upgrade usage, keep running value as true. Else for first time through PatchApply module(form) will confirm exiting everytime if this value is true.</param>
        void Start(IList<TargetProgram> productRelatedExes, Mode serviceMode, bool isRemoteUpgrade);
        /// <summary>
        /// Stops thread to cancel execution.
        /// </summary>
        void Stop();
        /// <summary>
        /// Restarts processes.
        /// </summary>
        void RestartProcesses();
    }

}

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders
{
    public interface IOlsClientProvider
    {
        /// <summary>
        /// Returns false when the call failed; result then holds defaultValue.
        /// </summary>
        bool TryPerformApiCall<T>(string operationName, Func<IOnlineUpgradeService, T> func, T defaultValue, out T result);
        bool TryPerformApiCall(string operationName, Action<IOnlineUpgradeService> func);
    }

    public interface IPeerClientProvider
    {
        void PerformApiCall(string operationName, string address, Action<IUpgradeServiceForService> func);
        T PerformApiCall<T>(string operationName, string address, Func<IUpgradeServiceForService, T> func, T defaultValue);
    }
}
