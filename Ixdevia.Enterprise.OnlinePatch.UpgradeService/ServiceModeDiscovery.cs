/*
 * Decides whether this machine runs the service as upgrade server (master) or as client, using the
 * master machine name in system settings, the local machine name and the database server named in
 * the registry. DetermineServiceRunningMode first runs ValidateServerTerminalName, which may claim
 * the master role in system settings. GetServiceRunningMode then compares the master name to the
 * local name, falling back to TryFindServerFromRegistry when no master name is set. The resulting
 * mode and master name are copied into config. TryFindServerFromRegistry does more than answer:
 * when it succeeds it writes the master name, the heartbeat and the config timestamp into system
 * settings.
 */
using System;
using System.Globalization;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Config;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public class ServiceModeDiscovery : IServiceModeDiscovery
    {
        private readonly IOlpConfig _configSettings;
        private readonly IOlpEnvironment _environment;
        private readonly IOlpRegistry _registry;
        private readonly IClock _clock;
        private readonly IOlpSystemSettings _olpSystemSettings;

        public ServiceModeDiscovery(
            IOlpConfig configSettings, IOlpEnvironment environment, IOlpRegistry registry, IClock clock, IOlpSystemSettings olpSystemSettings)
        {
            if (configSettings == null)
            {
                throw new ArgumentNullException("configSettings");
            }

            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }

            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }

            if (olpSystemSettings == null)
            {
                throw new ArgumentNullException("OlpSystemSettings");
            }
            
            _configSettings = configSettings;
            _environment = environment;
            _registry = registry;
            _clock = clock;
            _olpSystemSettings = olpSystemSettings;
        }

        /// <summary>
        /// The order matters. Validation runs first so the mode is computed from any name it just
        /// claimed. It also reads the config's ServerTerminalName before the copy below overwrites
        /// it, so it sees the previous value.
        /// </summary>
        public Mode DetermineServiceRunningMode(out bool isHosControlledSite)
        {
            ValidateServerTerminalName();
            Mode serviceRunningMode = GetServiceRunningMode();
            _configSettings.ServiceMode = serviceRunningMode;
            _configSettings.ServerTerminalName = _olpSystemSettings.UpgradeMasterMachineName; // server name is from Olp settings, so copy in case it changed
            // Only server mode can set the HOS flag. Client and None leave it false.
            isHosControlledSite = false;

            if (serviceRunningMode == Mode.Client)
            {
                // Only None and Server are changed to Client. Any other registry network status
                // is left as it is.
                if (_registry.NetworkStatus == NetworkStatus.None || _registry.NetworkStatus == NetworkStatus.Server)
                {
                    _registry.NetworkStatus = NetworkStatus.Client;
                }
            }
            else if (serviceRunningMode == Mode.Server)
            {
                isHosControlledSite = _olpSystemSettings.IsHosControlledSite;
            }

            Log.Info("ServiceMode: {0}", serviceRunningMode);
            return serviceRunningMode;
        }

        /// <summary>
        /// Claims the master name only when all of these hold: the registry status is not Client,
        /// the settings name is non-empty, and it differs from the local name in a case-sensitive
        /// way. On top of that, the settings name must fail to resolve to an IP or the config must
        /// already name this machine. For example, status Server, settings name POS1, local POS2,
        /// config POS2 gives a takeover. An empty settings name never triggers a takeover here.
        /// </summary>
        public void ValidateServerTerminalName()
        {
            string olpSettingsServer = _olpSystemSettings.UpgradeMasterMachineName;

            bool isClientNetwork = _registry.NetworkStatus == NetworkStatus.Client;
            bool isNotAlreadyServer = (!string.IsNullOrEmpty(olpSettingsServer))
                && (string.CompareOrdinal(olpSettingsServer, _environment.LocalMachineName) != 0);
            // The resolved text is compared with the text of IPAddress.None to detect a name that
            // does not resolve.
            bool cannotResolveServerIp = _environment.ResolveIpForHostname(olpSettingsServer) == System.Net.IPAddress.None.ToString();

            bool isServerTerminal = string.CompareOrdinal(_environment.LocalMachineName, _configSettings.ServerTerminalName) == 0;

            bool newServer = !isClientNetwork
                && isNotAlreadyServer
                && (cannotResolveServerIp || isServerTerminal);

            Log.Debug("Validate server. IsClientNetwork:{0} IsNotAlreadyServer:{1} CannotResolveServerIp:{2} IsServerTerminal:{3}. Result:{4}",
                isClientNetwork, isNotAlreadyServer, cannotResolveServerIp, isServerTerminal, newServer);
            if (newServer)
            {
                _olpSystemSettings.UpgradeMasterMachineName = _environment.LocalMachineName; // change OlpSettings
            }
        }

        /// <summary>
        /// Compares names case-insensitively, unlike ValidateServerTerminalName. A non-empty master
        /// name that differs from the local name yields Client without consulting the registry. Any
        /// exception yields Mode.Unknown.
        /// </summary>
        private Mode GetServiceRunningMode()
        {
            try
            {
                string configuredServerName = _olpSystemSettings.UpgradeMasterMachineName;
                if (!string.IsNullOrEmpty(configuredServerName))
                {
                    if (configuredServerName.Equals(_environment.LocalMachineName, StringComparison.OrdinalIgnoreCase))
                    {
                        // This is a simple common check to see if that the environment machine name compared to the server name set on OlpSettings table
                        return Mode.Server;
                    }
                }
                else if (TryFindServerFromRegistry(false))
                {
                    return Mode.Server;
                }

                return Mode.Client;
            }
            catch (Exception)
            {
                return Mode.Unknown;
            }
        }

        /// <summary>
        /// Passes the first check when the registry's database server is "(local)" or the local
        /// machine, or when the registry network status is anything but Client. Unless rediscovery
        /// is set, a different non-empty master name in system settings vetoes the takeover.
        /// Passing rediscovery true skips that veto.
        /// </summary>
        public bool TryFindServerFromRegistry(bool rediscovery)
        {
            bool registryDbServerNameIsLocalMachine = false;
            string dbName = GetDatabaseServerName();
            if (dbName.Equals("(local)") || dbName.Equals(_environment.LocalMachineName, StringComparison.OrdinalIgnoreCase))
            {
                Log.Debug("This machine's hostname matches the name of the DB server in the registry");
                registryDbServerNameIsLocalMachine = true;
            }
            else if (_registry.NetworkStatus != NetworkStatus.Client)
            {
                registryDbServerNameIsLocalMachine = true;
            }

            if (!registryDbServerNameIsLocalMachine)
            {
                return false;
            }

            if (!rediscovery)
            {
                string server = _olpSystemSettings.UpgradeMasterMachineName;
                if (!string.IsNullOrEmpty(server) && server != _environment.LocalMachineName)
                {
                    Log.Debug("The upgrade master from SystemSettings was {0}, and this machine is {1}. We're not the server.", server, _environment.LocalMachineName);
                    return false; // Make sure the client doesn't take whimsical control away
                }
            }

            Log.Debug("This machine is taking over the server role and updating SystemSettings");
            // The heartbeat is stored as invariant-culture text, while the update time is stored
            // as a DateTime. The clock is read separately for each.
            _olpSystemSettings.ServerHeartbeatTime = _clock.LocalNow.ToString(CultureInfo.InvariantCulture);
            _olpSystemSettings.UpgradeMasterMachineName = _environment.LocalMachineName;
            _olpSystemSettings.ConfigurationFileUpdatedDateTime = _clock.LocalNow;
            return true;
        }

        /// <summary>
        ///  Get the Database Server Name from Registry 
        /// </summary>
        public string GetDatabaseServerName()
        {
            if (_registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            // Keeps only the part before the first backslash, then lowercases it with invariant
            // culture and trims it. For example, "SHOPDB\SQLEXPRESS" becomes "shopdb", and a name
            // with no backslash is kept whole.
            string dbServerNameWithInstanceName = _registry.LiveDataSource.Server;

            // Verify if servername contains Database instance name 
            // Syntax : ServerName\InstanceName
            string[] serverDetails = dbServerNameWithInstanceName.Split(new[] { @"\" }, StringSplitOptions.None);
            string dbServerName = serverDetails[0].ToLower(CultureInfo.InvariantCulture);
            return dbServerName.Trim();
        }

        private static readonly Log.OnlinePatchTrace Log = new Log.OnlinePatchTrace("UpgradeService.ServiceModeDiscovery", "ModeDiscovery");
    }
}
