namespace Ixdevia.Enterprise.OnlinePatch
{
    using System;
    using System.Data.SqlClient;
    using System.Globalization;
    using Ixdevia.Enterprise.OnlinePatch.Log;
    using Config;
    using Abstraction;

    /// <summary>
    /// Settings that are not synchronised with OLP config provider nor site/group level config
    /// </summary>
    public class OlpSystemSettings : IOlpSystemSettings
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("OLP-App-OlpSystemSettings", "PersistentSettings");
        public const string DefaultSerialNumber = "000000000000";
        private const string DefaultChallengeCode = "0000000000000";
        private const string DefaultGeneralIxdeviaDomain = "vendor.example";
        private readonly SystemSettings _systemSettings;
        private readonly IOlpConfig _configSettings;
        private readonly IClock _clock;
        private string _configurationFileUpdatedDateTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="OlpSystemSettings"/> class.
        /// </summary>
        /// <param name="globalSettingsProvider">Global settings provider instance.</param>
        /// <param name="databaseHelper">Database helper instance.</param>
        /// <param name="configSettings">OLP configuration instance.</param>
        /// <param name="clock">Clock instance.</param>
        public OlpSystemSettings(IGlobalSettingsProvider globalSettingsProvider, IDatabaseHelper databaseHelper, IOlpConfig configSettings, IClock clock)
        {
            if (configSettings == null)
            {
                throw new ArgumentNullException("configSettings");
            }
            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }
            _configSettings = configSettings;
            _clock = clock;
            // globalSettingsProvider and databaseHelper are not checked here; they are passed
            // straight to SystemSettings.
            this._systemSettings = new SystemSettings(globalSettingsProvider, databaseHelper, clock);
        }

        /// <summary>
        /// Gets or sets UpgradeMasterMachineName.
        /// Multi getter to read value from memory, registry key value, or config file.
        /// </summary>
        /// <value>The value from config file (the machine name if file is not available)</value>
        public string UpgradeMasterMachineName
        {
            // When the database read fails, the value falls back to the ServerTerminalName kept in
            // the config file.
            get
            {
                try
                {
                    return this._systemSettings.UpgradeMasterMachineName;
                }
                catch (SqlException sx)
                {
                    Log.Error("Error in UpgradeMasterMachineName.get: {0}", sx);
                    return _configSettings.ServerTerminalName;
                }
            }

            set
            {
                try
                {
                    // The config file is written first, so it still holds the new name if the
                    // database write then throws.
                    _configSettings.ServerTerminalName = value;
                    this._systemSettings.UpgradeMasterMachineName = value;
                }
                catch (SqlException sx)
                {
                    Log.Error("Error in UpgradeMasterMachineName.set: {0}", sx);
                }
            }
        }

        /// <summary>
        /// Gets or sets ServerHeartbeatTime
        /// Multi getter to read value from memory, registry key value.
        /// </summary>
        /// <value>The value from registry (from memory if registry exception occurs).</value>
        public string ServerHeartbeatTime
        {
            get
            {
                try
                {
                    return this._systemSettings.ServerHeartbeatTime;
                }
                catch (SqlException sx)
                {
                    Log.Error("Error in ServerHeartbeatTime.get: {0}", sx);
                    // On a database failure the current local time is reported, so a reader sees a
                    // fresh heartbeat rather than an error.
                    return _clock.LocalNow.ToString(CultureInfo.InvariantCulture);
                }
            }

            set
            {
                try
                {
                    this._systemSettings.ServerHeartbeatTime = value;
                }
                catch (SqlException sx)
                {
                    Log.Error("Error in ServerHeartbeatTime.set: {0}", sx);
                }
            }
        }

        /// <summary>
        /// Gets or sets ConfigurationFileUpdatedDateTime.
        /// Multi getter to read value from memory, OLP configuration file, registry key value or from database.
        /// Use this value for any other services to check configuration file updates
        /// </summary>
        /// <value>The value from usual or registry key (from memory if registry exception occurs).</value>
        public DateTime ConfigurationFileUpdatedDateTime
        {
            // A value that cannot be parsed yields DateTime.MinValue, because TryParse's result is
            // ignored.
            get
            {
                DateTime result;
                DateTime.TryParse(RawConfigUpdateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
                return result;
            }

            set
            {
                // Uses the invariant culture so the round trip through the getter parses the same
                // text.
                RawConfigUpdateTime = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        private string RawConfigUpdateTime
        {
            get
            {
                try
                {
                    // Every successful read refreshes the cached copy used when the database is
                    // unreachable.
                    _configurationFileUpdatedDateTime = this._systemSettings.ConfigurationFileUpdatedDateTime;
                    return _configurationFileUpdatedDateTime;
                }
                catch (SqlException sx)
                {
                    Log.Error("Error in ConfigurationFileUpdatedDateTime.get: {0}", sx);
                    // The cache is seeded only once with the current time, so later failed reads
                    // return a stable value instead of a moving one.
                    if (string.IsNullOrEmpty(_configurationFileUpdatedDateTime))
                    {
                        _configurationFileUpdatedDateTime = _clock.LocalNow.ToString(CultureInfo.InvariantCulture);
                    }
                    return _configurationFileUpdatedDateTime;
                }
            }
            set
            {
                try
                {
                    // The cache is updated before the database write, so a failed write still
                    // leaves the new value readable locally.
                    _configurationFileUpdatedDateTime = value;
                    this._systemSettings.ConfigurationFileUpdatedDateTime = value;
                }
                catch (SqlException sx)
                {
                    Log.Error("Error in ConfigurationFileUpdatedDateTime.set: {0}", sx);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsHosControlledSite.
        /// Multi getter to read value from memory, registry key value, or OLP server.
        /// </summary>
        public bool IsHosControlledSite
        {
            get
            {
                try
                {
                    return this._systemSettings.IsHosControlledSite;
                }
                catch (SqlException sx)
                {
                    Log.Error("Error in IsHosControlledSite.get: {0}", sx);
                    // A failed lookup treats the site as not HOS-controlled.
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsSecurityEnabled.
        /// Multi getter to read value from memory, registry key value, or OLP server.
        /// </summary>
        public bool IsSecurityEnabled
        {
            get
            {
                try
                {
                    return this._systemSettings.IsSecurityEnabled;
                }
                catch (SqlException sx)
                {
                    Log.Error("Error in IsSecurityEnabled.get: {0}", sx);
                    // A failed lookup treats security as enabled.
                    return true;
                }
            }
        }

        /// <summary>
        /// Gets the serial number of the site.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                try
                {
                    return this._systemSettings.SerialNumber;
                }
                catch (SqlException sx)
                {
                    Log.Error("Error in SerialNumber.get: {0}", sx);
                    // On failure, callers get the all-zero placeholder serial, which is public so
                    // they can compare against it.
                    return DefaultSerialNumber;
                }
            }
        }

        /// <summary>
        /// Gets the challenge code - found in the registry.
        /// </summary>
        public string ChallengeCode
        {
            get
            {
                try
                {
                    return this._systemSettings.ChallengeCode;
                }
                catch (SqlException sx)
                {
                    Log.Error("Error in ChallengeCode.get: {0}", sx);
                    return DefaultChallengeCode;
                }
            }
        }

        /// <summary>
        /// Gets GeneralIxdeviaDomain.
        /// </summary>
        public string GeneralIxdeviaDomain
        {
            get
            {
                try
                {
                    return this._systemSettings.GeneralIxdeviaDomain;
                }
                catch (SqlException sx)
                {
                    Log.Error("Error in GeneralIxdeviaDomain.get: {0}", sx);
                    return DefaultGeneralIxdeviaDomain;
                }
            }
        }

        /// <summary>
        /// Not wrapped like the properties, so a SqlException from here reaches the caller.
        /// </summary>
        public bool AreCredentialsOk()
        {
            return _systemSettings.AreCredentialsOk();
        }
    }
}
