/*
 * Declares how the service handles peer terminals: registering client endpoints, starting or
 * stopping killer threads on one endpoint or through broadcast calls keyed by a database address,
 * creating terminal accounts, and checking or starting the install on the database terminal.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using log4net;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public interface IPeerClientManager
    {
        int ClientCount { get; }
        bool RegisterIp(string clientEndPoint);
        void StartKillerThreadOnEndpoint(SupportedProduct productToUpgrade, string clientEndPoint);
        void StopKillerThreadOnEndpoint(string clientEndPoint);
        void BroadCast_ShowUpgradeInitiated(string dbAddress, SupportedProduct productToUpgrade, DateTime kickoffUtcTime);
        void BroadCast_StartKillerThread(string dbAddress, SupportedProduct productToUpgrade);
        void BroadCast_StopKillerThread(string dbAddress);
        bool CreateTerminalAccount(string dbAddress, string terminalUserName, string terminalPassword);
        UpgraderApplicationStatus VerifyClientStatus(string databaseMachineEndpointAddress);
        /// <summary>
        /// Returns the install status and, through the out flag, whether the database machine's
        /// upgrade was reported.
        /// </summary>
        UpgraderApplicationStatus StartInstallOnDatabaseTerminal(string databaseMachineEndpointAddress, SupportedProduct productToUpgrade, NewPatchDetails newPatchDetails, out bool isDatabaseMachineUpgradeReported);
    }
}
