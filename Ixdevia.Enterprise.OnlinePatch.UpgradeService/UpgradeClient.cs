namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    #region Using Directives

    using System;

    using CommunicationsProviders;

    using OnlinePatch.Log;

    #endregion

    /// <summary>
    /// Connects to the upgrade windows service. This exe will be running on the server.
    /// Will be used to
    ///  - get updates directory,
    ///  - get installation package
    ///  - get record of client terminals
    /// </summary>
    public class UpgradeClient : IUpgradeClient
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.UpgradeClient", "UpgradeClient");

        /// <summary>
        /// Gets the provider for server<->client communications
        /// </summary>
        private readonly IPeerClientProvider _api;

        private readonly IOlpSystemSettings _olpSystemSettings;
        private readonly Abstraction.IOlpEnvironment _environment;
        private readonly Abstraction.IFileSystem _disk;

        /// <summary>
        /// Initialises a new instance of the <see cref="UpgradeClient"/> class
        /// </summary>
        /// <param name="api">A provider for api connections to the peer server</param>
        /// <param name="environment">
        /// The local environment for this process.
        /// Used to resolve server name to IP address
        /// </param>
        /// <param name="olpSystemSettings">
        /// The OlpSystemSettings containing the upgrade master machine name.
        /// </param>
        public UpgradeClient(IPeerClientProvider api, IOlpSystemSettings olpSystemSettings, Abstraction.IOlpEnvironment environment, Abstraction.IFileSystem disk)
        {
            if (api == null)
            {
                throw new ArgumentNullException("api");
            }

            if (olpSystemSettings == null)
            {
                throw new ArgumentNullException("OlpSystemSettings");
            }

            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }

            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            this._api = api;
            this._olpSystemSettings = olpSystemSettings;
            this._environment = environment;
            this._disk = disk;
        }

        /// <summary>
        /// Gets a full server address for the upgrade service
        /// </summary>
        private string ServerAddress
        {
            get
            {
                string ipaddress = this._environment.ResolveIpForHostname(this._olpSystemSettings.UpgradeMasterMachineName);

                return "net.tcp://" + ipaddress + ":" + Constants.PortNumber + "/UpgradeService";
            }
        }

        /// <summary>
        /// Gets the configuration file
        /// </summary>
        /// <returns>The configuration file as a byte[]</returns>
        public byte[] GetConfigurationFile()
        {
            return this._api.PerformApiCall<byte[]>(
                "GetConfigurationFile",
                this.ServerAddress,
                client => client.GetConfigurationFile(),
                null);
        }

        /// <summary>
        /// Gets the installation package file
        /// </summary>
        /// <param name="patchFileName">The file name of the patch on the server</param>
        /// <param name="destinationPath">Full path to file and filename being downloaded to</param>
        /// <returns>True if the remote file was successfully downloaded to the destination path</returns>
        public bool GetInstallerPackageFile(string patchFileName, string destinationPath)
        {
            return this._api.PerformApiCall<bool>(
                "GetInstallerPackageFile",
                this.ServerAddress,
                client =>
                {
                    if (this._disk.FileExists(destinationPath))
                    {
                        Log.Info("Destination file \"{0}\" already existed, deleting", destinationPath);
                        this._disk.FileDelete(destinationPath);
                    }

                    long bytes = 0;
                    using (var bufferedUpgradeFileStream = client.GetInstallerPackageFile(patchFileName))
                    {
                        using (var bufferedLocalFileStream = this._disk.FileCreate(destinationPath))
                        {
                            if (bufferedUpgradeFileStream != null)
                            {
                                const int Size = 4096;
                                var buffer = new byte[4096];
                                int bytesRead;
                                while ((bytesRead = bufferedUpgradeFileStream.Read(buffer, 0, Size)) > 0)
                                {
                                    bufferedLocalFileStream.Write(buffer, 0, bytesRead);
                                }

                                bytes = bufferedLocalFileStream.Length;
                            }
                        }
                    }

                    if (bytes == 0 && this._disk.FileExists(destinationPath))
                    {
                        // server didn't have file - delete empty file
                        Log.Warn("Server didn't have the file - deleting temp file \"{0}\"", destinationPath);
                        this._disk.FileDelete(destinationPath);
                    }

                    return bytes > 0;
                },
                 false);
        }

        /// <summary>
        /// Registers the client terminal on the upgrade service
        /// </summary>
        public void RegisterClientTerminal(string clientTerminalIpAddress)
        {
            this._api.PerformApiCall(
                "RegisterClientTerminal",
                this.ServerAddress,
                client =>
                {
                    client.RegisterIpAddress(clientTerminalIpAddress);
                });
        }

        public bool TryCheckForUpdatesFromServerTerminal(Application.SupportedProduct product, Version currentVersionOnClientTerminal, out NewPatchDetails patchDetails)
        {
            NewPatchDetails details = new NewPatchDetails();
            bool result = this._api.PerformApiCall<bool>(
                "CheckUpdates",
                this.ServerAddress,
                client => client.TryCheckForUpdatesFromServerTerminal(product, currentVersionOnClientTerminal, out details),
                false);

            patchDetails = details;
            return result;
        }

        public bool TryReportUpgradeStatus(Application.UpgraderApplicationStatus applicationStatus, string installerError, string databaseError, int patchDetailsId, string terminalName)
        {
            return this._api.PerformApiCall<bool>(
                "TryReportUpgradeStatus",
                this.ServerAddress,
                client => client.TryReportUpgradeStatus(applicationStatus, installerError, databaseError, patchDetailsId, terminalName),
                false);
        }

        /// <summary>
        /// Tells the terminals to prepare to upgrade
        /// </summary>
        /// <param name="product">Which product to prepare for upgrade</param>
        /// <param name="kickoffUtcTime">The UTC time to kickoff the upgrade</param>
        public void PrepareTerminalsForUpgrade(Application.SupportedProduct product, DateTime kickoffUtcTime)
        {
            this._api.PerformApiCall(
                "PrepareTerminalsForUpgrade",
                this.ServerAddress,
                client => client.PrepareTerminalsForUpgrade(product, kickoffUtcTime));
        }

        public void BeginBroadcastStartKillerThread(Application.SupportedProduct product)
        {
            Log.Info("Broadcasting to start a killer thread through the server to all client terminals");
            this._api.PerformApiCall(
                "BeginBroadcastStartKillerThread",
                this.ServerAddress,
                client => client.BeginBroadcastStartKillerThread(product));
        }

        public void BeginBroadcastStopKillerThread()
        {
            this._api.PerformApiCall(
                "BeginBroadcastStopKillerThread",
                this.ServerAddress,
                client => client.BeginBroadcastStopKillerThread());
        }
    }
}
