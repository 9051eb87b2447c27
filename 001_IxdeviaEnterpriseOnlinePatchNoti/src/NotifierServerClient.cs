namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    using System.ServiceModel;
    using Application;
    using BITS;

    /// <summary>
    /// Duplex WCF client of the upgrade service's notifier server; the service calls back through
    /// the INotification instance of the InstanceContext. The endpoint comes from the .config file.
    /// </summary>
    public class NotifierServerClient : DuplexClientBase<INotifierServer>, INotifierServer
    {
        public NotifierServerClient(InstanceContext callbackInstance) :
            base(callbackInstance)
        {
        }

        /// <summary>
        /// A client that never opened is let go quietly, as Windows closes it; Mono's net.tcp
        /// client would make its channel here, and that connects and throws.
        /// </summary>
        public new void Close()
        {
            if (State == CommunicationState.Created)
                ChannelFactory.Abort();
            else
                base.Close();
        }

        public Mode RegisterNotifierCallbackChannel()
        {
            return Channel.RegisterNotifierCallbackChannel();
        }

        public bool TryCheckForUpdatesFromIxdevia()
        {
            return Channel.TryCheckForUpdatesFromIxdevia();
        }

        public bool TryDownloadUpdates(InputSignal inputSignal, SupportedProduct product)
        {
            return Channel.TryDownloadUpdates(inputSignal, product);
        }

        public bool TryInstallUpdates(SupportedProduct product)
        {
            return Channel.TryInstallUpdates(product);
        }

        public UpgradeStatus GetStatus()
        {
            return Channel.GetStatus();
        }

        public int CheckForDownClientTerminals()
        {
            return Channel.CheckForDownClientTerminals();
        }

        public bool TryStartReportUpgradeStatusTimer()
        {
            return Channel.TryStartReportUpgradeStatusTimer();
        }

        public string GetConfigurationValue(SupportedProduct product, string versionType, string keyName)
        {
            return Channel.GetConfigurationValue(product, versionType, keyName);
        }

        public void SetConfigurationValue(SupportedProduct product, string versionType, string keyName, string value)
        {
            Channel.SetConfigurationValue(product, versionType, keyName, value);
        }

        public void ClearProductDetailsFromConfiguration(SupportedProduct product, UpgradePackageVersionType versionType)
        {
            Channel.ClearProductDetailsFromConfiguration(product, versionType);
        }
    }
}
