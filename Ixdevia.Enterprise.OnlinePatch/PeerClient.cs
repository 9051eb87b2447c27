/*
 * WCF client proxy for the upgrade service contract: each method forwards its arguments unchanged
 * to the ClientBase channel and returns its result, including out parameters, so communication
 * failures and service faults reach the caller as exceptions. The constructors only choose the
 * endpoint, either from configuration or from an explicit binding and address.
 */
using System.ServiceModel;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch
{
    /// <summary>
    /// Implements the contract it calls, so it can stand in wherever IUpgradeServiceForService is
    /// expected.
    /// </summary>
    public class PeerClient : ClientBase<IUpgradeServiceForService>, IUpgradeServiceForService
    {
        /// <summary>
        /// Uses the endpoint configured for IUpgradeServiceForService in the application
        /// configuration.
        /// </summary>
        public PeerClient()
        {
        }

        public PeerClient(string endpointConfigurationName) :
            base(endpointConfigurationName)
        {
        }

        public PeerClient(string endpointConfigurationName, string remoteAddress) :
            base(endpointConfigurationName, remoteAddress)
        {
        }

        public PeerClient(string endpointConfigurationName, EndpointAddress remoteAddress) :
            base(endpointConfigurationName, remoteAddress)
        {
        }

        public PeerClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) :
            base(binding, remoteAddress)
        {
        }

        public void ShowUpgradeInitiated(SupportedProduct product, System.DateTime kickoffUtcTime)
        {
            Channel.ShowUpgradeInitiated(product, kickoffUtcTime);
        }

        public void StartKillerThread(SupportedProduct productToUpgrade)
        {
            Channel.StartKillerThread(productToUpgrade);
        }

        public void StopKillerThread()
        {
            Channel.StopKillerThread();
        }

        public void RegisterIpAddress(string clientTerminalIpAddress)
        {
            Channel.RegisterIpAddress(clientTerminalIpAddress);
        }

        public void BeginBroadcastStartKillerThread(SupportedProduct product)
        {
            Channel.BeginBroadcastStartKillerThread(product);
        }

        public void BeginBroadcastStopKillerThread()
        {
            Channel.BeginBroadcastStopKillerThread();
        }

        public UpgraderApplicationStatus VerifyClientStatus()
        {
            return Channel.VerifyClientStatus();
        }

        public byte[] GetConfigurationFile()
        {
            return Channel.GetConfigurationFile();
        }

        /// <summary>
        /// The caller receives the stream and is responsible for reading and closing it.
        /// </summary>
        public System.IO.Stream GetInstallerPackageFile(string patchFileName)
        {
            return Channel.GetInstallerPackageFile(patchFileName);
        }

        public bool CreateTerminalAccount(string userName, string decryptedPassword)
        {
            return Channel.CreateTerminalAccount(userName, decryptedPassword);
        }

        public void PrepareTerminalsForUpgrade(SupportedProduct product, System.DateTime kickoffUtcTime)
        {
            Channel.PrepareTerminalsForUpgrade(product, kickoffUtcTime);
        }

        /// <summary>
        /// isDbMachineUpgradeReported is set from the service's reply.
        /// </summary>
        public UpgraderApplicationStatus StartInstallOnDatabaseTerminal(SupportedProduct product, NewPatchDetails patchDetails, out bool isDbMachineUpgradeReported)
        {
            return Channel.StartInstallOnDatabaseTerminal(product, patchDetails, out isDbMachineUpgradeReported);
        }

        /// <summary>
        /// Both the return value and patchDetails come from the remote service; nothing is
        /// defaulted here.
        /// </summary>
        public bool TryCheckForUpdatesFromServerTerminal(SupportedProduct product, System.Version currentVersionOnClientTerminal, out NewPatchDetails patchDetails)
        {
            return Channel.TryCheckForUpdatesFromServerTerminal(product, currentVersionOnClientTerminal, out patchDetails);
        }

        /// <summary>
        /// A communication failure throws rather than returning false.
        /// </summary>
        public bool TryReportUpgradeStatus(UpgraderApplicationStatus applicationStatus, string installerError, string databaseError, int patchDetailsId, string terminalName)
        {
            return Channel.TryReportUpgradeStatus(applicationStatus, installerError, databaseError, patchDetailsId, terminalName);
        }
    }
}
