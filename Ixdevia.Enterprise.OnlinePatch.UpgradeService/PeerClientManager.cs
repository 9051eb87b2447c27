/*
 * Keeps a collection of client terminal endpoints registered through RegisterIp and sends remote
 * calls to them through the peer client provider, naming each call by a string operation name. The
 * three broadcasts walk every registered endpoint and skip the one whose string equals the
 * database address. The remaining methods each make a single call to one endpoint, usually the
 * database machine: creating terminal credentials, starting the install there, and checking a
 * client's status. Where a result is needed, a fallback value is passed to the provider as its
 * last argument alongside the call.
 */
using System;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public class PeerClientManager : IPeerClientManager
    {
        private readonly IOlpEnvironment _environment;
        private readonly IPeerClientProvider _api;
        /// <summary>
        /// Endpoints arrive as strings through RegisterIp, and the broadcasts compare them to the
        /// database address with plain string equality.
        /// </summary>
        private readonly SyncCollection<string> _clientTerminalEndPoints = new SyncCollection<string>();

        public PeerClientManager(IOlpEnvironment environment, IPeerClientProvider api)
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }

            if (api == null)
            {
                throw new ArgumentNullException("api");
            }

            _environment = environment;
            _api = api;
        }

        /// <summary>
        /// Returns whatever the collection's Add reports, so the caller learns whether the endpoint
        /// was taken into the set.
        /// </summary>
        public bool RegisterIp(string clientEndPoint)
        {
            return _clientTerminalEndPoints.Add(clientEndPoint);
        }

        public int ClientCount
        {
            get { return _clientTerminalEndPoints.Count; }
        }

        /// <summary>
        /// Notifies every non-database terminal that an upgrade of the product starts at the given
        /// UTC time. The logged count is the whole collection, including the database endpoint, so
        /// four registered endpoints with one of them the database log as four although three calls
        /// are made.
        /// </summary>
        public void BroadCast_ShowUpgradeInitiated(string dbAddress, SupportedProduct product, DateTime kickoffUtcTime)
        {
            _clientTerminalEndPoints.ForEach(endpoint =>
            {
                // The match is exact and case-sensitive, so the database address must be passed in
                // the same textual form used when the endpoint was registered.
                if (endpoint == dbAddress) // Don't notify the DB client to avoid deadlock over possible file lock
                {
                    return;
                }

                _api.PerformApiCall("ShowNotificationMessage", endpoint,
                    client => client.ShowUpgradeInitiated(product, kickoffUtcTime));
            });
            Log.Debug("Broadcast upgrade initiated message for {0} starting at {1} to {2} terminals", product,
                kickoffUtcTime, _clientTerminalEndPoints.Count);
        }

        /// <summary>
        /// Each non-database terminal gets its own StartKillerThread call through
        /// StartKillerThreadOnEndpoint, carrying the product being upgraded.
        /// </summary>
        public void BroadCast_StartKillerThread(string dbAddress, SupportedProduct productToUpgrade)
        {
            Log.Info("Broadcasting to start a killer thread on all client terminals");
            _clientTerminalEndPoints.ForEach(endpoint =>
            {
                if (endpoint == dbAddress) // No need to notify the DB client it is about to be killed
                {
                    return;
                }
                StartKillerThreadOnEndpoint(productToUpgrade, endpoint);
            });
        }

        /// <summary>
        /// Uses the same exclusion as BroadCast_StartKillerThread, so the database endpoint is
        /// never sent a stop for a thread it was never asked to start.
        /// </summary>
        public void BroadCast_StopKillerThread(string dbAddress)
        {
            _clientTerminalEndPoints.ForEach(endpoint =>
            {
                if (endpoint == dbAddress)
                {
                    return;
                }
                StopKillerThreadOnEndpoint(endpoint);
            });
        }

        public void StartKillerThreadOnEndpoint(SupportedProduct productToUpgrade, string endpoint)
        {
            _api.PerformApiCall("StartKillerThread", endpoint, client => client.StartKillerThread(productToUpgrade));
        }

        public void StopKillerThreadOnEndpoint(string endpoint)
        {
            Log.Info("Asking to stop killer thread on terminal {0}", endpoint);
            _api.PerformApiCall("StopKillerThread", endpoint, client => client.StopKillerThread());
        }

        /// <summary>
        /// Goes only to the database address. Exceptions from the call are caught and logged, so
        /// the caller always gets a bool, false on any failure, and never an exception.
        /// </summary>
        public bool CreateTerminalAccount(string dbAddress, string username, string password)
        {
            bool succeeded = false;

            Log.Info("Asking server to create DB credentials");
            try
            {
                succeeded = _api.PerformApiCall("CreateTerminalAccount", dbAddress,
                    client => client.CreateTerminalAccount(username, password), false);

                if (succeeded)
                {
                    Log.Info("Got credentials created in DB hosted at {0} for machine {1} and wrote it to registry",
                        dbAddress,
                        _environment.LocalMachineName);
                }
                else
                {
                    Log.Error("Could not create new credentials on DB {0} for machine {1}", dbAddress,
                        _environment.LocalMachineName);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not create new credentials on DB machine {0}: {1}", dbAddress, ex);
            }

            return succeeded;
        }

        /// <summary>
        /// The lambda cannot capture the out parameter directly, because C# lambdas cannot use ref
        /// or out parameters. A local is captured instead and copied out afterwards.
        /// </summary>
        public UpgraderApplicationStatus StartInstallOnDatabaseTerminal(string endpoint, SupportedProduct productToUpgrade, NewPatchDetails newPatchDetails, out bool isDatabaseMachineUpgradeReported)
        {
            bool isUpgradeReported = false;
            try
            {
                return _api.PerformApiCall("StartInstallOnDatabaseTerminal", endpoint,
                client => client.StartInstallOnDatabaseTerminal(productToUpgrade, newPatchDetails, out isUpgradeReported),
                UpgraderApplicationStatus.Unknown);
            }
            finally
            {
                // Runs in finally, so the out parameter is assigned on both the return path and
                // the exception path, which keeps definite assignment satisfied.
                isDatabaseMachineUpgradeReported = isUpgradeReported;
            }
        }

        /// <summary>
        /// Asks one client for its upgrader status, passing Unknown as the provider's
        /// fallback value.
        /// </summary>
        public UpgraderApplicationStatus VerifyClientStatus(string clientEndPointAddress)
        {
            return _api.PerformApiCall("VerifyClientStatus", clientEndPointAddress,
                client => client.VerifyClientStatus(),
                UpgraderApplicationStatus.Unknown);
        }

        private static readonly Log.OnlinePatchTrace Log = new Log.OnlinePatchTrace("UpgradeService.PeerClientManager", "SvcClientMgr");
    }
}
