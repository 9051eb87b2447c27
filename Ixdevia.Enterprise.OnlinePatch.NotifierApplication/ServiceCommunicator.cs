/*
 * Wraps the WCF duplex client used to talk to the upgrade service, turning each remote failure
 * into a logged error and a fallback return value instead of an exception. The constructor stores
 * the callback object and builds the first channel through Reconnect; every later call goes
 * through the client held in a field. Only GetStatus replaces that channel itself, when it catches
 * a CommunicationException, so the other methods keep using the current channel until GetStatus or
 * an explicit Reconnect swaps it.
 */
namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    using Application;
    using BITS;
    using Log;
    using System;
    using System.ServiceModel;

    public class ServiceCommunicator : IServiceCommunicator
    {
        static readonly OnlinePatchTrace Log = new OnlinePatchTrace("NotifierApplication.ServiceCommunicator", "SvcComms");

        readonly INotification _upgradeServiceCallback;
        NotifierServerClient _upgradeServiceClient;
        /// <summary>
        /// Rebuilt together with the client on every Reconnect; it carries the callback object that
        /// receives calls pushed back from the service.
        /// </summary>
        InstanceContext _instanceContext;

        public ServiceCommunicator(UpgradeServiceCallback callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }

            _upgradeServiceCallback = callback;
            // Runs after the callback is stored, because the new InstanceContext wraps it.
            Reconnect();
        }

        public void Reconnect()
        {
            try
            {
                // A client that is not faulted is closed gracefully and cleared; a faulted one
                // stays set and is aborted in the finally block. If Close throws, the client is
                // likewise still set and gets aborted, but the exception then leaves Reconnect
                // before a new client is created.
                if (_upgradeServiceClient != null && _upgradeServiceClient.State != CommunicationState.Faulted)
                {
                    _upgradeServiceClient.Close();
                    _upgradeServiceClient = null;
                }
            }
            finally
            {
                if (_upgradeServiceClient != null)
                {
                    _upgradeServiceClient.Abort();
                }
            }

            Log.Debug("ServiceCommunicator: Reconnecting WCF");

            // A new context and client are made on each reconnect, while the same callback object
            // is reused.
            _instanceContext = new InstanceContext(_upgradeServiceCallback);
            _upgradeServiceClient = new NotifierServerClient(_instanceContext);
        }

        public Mode RegisterNotifierCallbackChannel()
        {
            try
            {
                return _upgradeServiceClient.RegisterNotifierCallbackChannel();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to register to upgrade service: {0}", ex.Message);
            }

            // Mode.Unknown is what the caller sees when registration failed.
            return Mode.Unknown;
        }

        public bool TryCheckForUpdatesFromIxdevia()
        {
            try
            {
                return _upgradeServiceClient.TryCheckForUpdatesFromIxdevia();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to check for updates from ixdevia: {0}", ex.Message);
            }

            return false;
        }

        public bool TryDownloadUpdates(InputSignal inputSignal, SupportedProduct product)
        {
            try
            {
                return _upgradeServiceClient.TryDownloadUpdates(inputSignal, product);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to check for updates from ixdevia: {0}", ex.Message);
            }

            return false;
        }

        public bool TryInstallUpdates(SupportedProduct product)
        {
            try
            {
                return _upgradeServiceClient.TryInstallUpdates(product);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to install updates: {0}", ex.Message);
            }

            return false;
        }

        public UpgradeStatus GetStatus()
        {
            try
            {
                return _upgradeServiceClient.GetStatus();
            }
            catch (CommunicationException ex)
            {
                Log.Error("Failed to get download status: {0}", ex.Message);
                // The channel is replaced for later calls, while this call still returns null.
                Reconnect();
            }
            catch (Exception ex)
            {
                // Other errors only get logged and leave the channel as it is.
                Log.Error("Failed to get download status: {0}", ex.Message);
            }

            return null;
        }

        public int CheckForDownClientTerminals()
        {
            try
            {
                return _upgradeServiceClient.CheckForDownClientTerminals();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to check for down client terminals: {0}", ex.Message);
            }

            // A failed call is reported as -1 rather than as a count.
            return -1;
        }

        public bool TryStartReportUpgradeStatusTimer()
        {
            try
            {
                return _upgradeServiceClient.TryStartReportUpgradeStatusTimer();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to start the report upgrade status timer: {0}", ex.Message);
            }

            return false;
        }

        public string GetConfigurationValue(SupportedProduct product, UpgradePackageVersionType? versionType, string keyName)
        {
            try
            {
                // A null version type is sent as an empty string; otherwise the enum name is sent,
                // e.g. DownloadedVersion becomes "DownloadedVersion".
                var versionTypeInString = !versionType.HasValue ? string.Empty : versionType.Value.ToString();
                return _upgradeServiceClient.GetConfigurationValue(product, versionTypeInString, keyName);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to get the configuration value from server: {0}", ex.Message);
            }

            // On failure the caller gets an empty string, which looks the same as an empty stored
            // value.
            return string.Empty;
        }

        public void SetConfigurationValue(SupportedProduct product, UpgradePackageVersionType? versionType, string keyName, string value)
        {
            try
            {
                var versionTypeInString = !versionType.HasValue ? string.Empty : versionType.Value.ToString();
                _upgradeServiceClient.SetConfigurationValue(product, versionTypeInString, keyName, value);
            }
            catch (Exception ex)
            {
                // The failure is only logged; the caller receives no signal that the value was not
                // written.
                Log.Error("Failed to set the configuration value to the configuration file: {0}", ex.Message);
            }
        }
    }
}
