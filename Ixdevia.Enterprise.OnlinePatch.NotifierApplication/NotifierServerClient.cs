namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    using System;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using Application;
    using BITS;
    using Log;

    /// <summary>
    /// Duplex WCF client of the upgrade service's notifier server; the service calls back through
    /// the INotification instance of the InstanceContext. The endpoint comes from the .config file.
    /// </summary>
    public class NotifierServerClient : DuplexClientBase<INotifierServer>, INotifierServer
    {
        public NotifierServerClient(InstanceContext callbackInstance) :
            base(Type.GetType("Mono.Runtime") == null ? callbackInstance : CallbackQueue.Around(callbackInstance))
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

        /// <summary>
        /// Mono runs each callback on the thread that reads the channel, so a handler's own call
        /// to the service would wait for a reply that only that thread could read. Under Mono the
        /// callbacks (all one-way) are handed on from here, one at a time and in the order they
        /// come, off that thread, as the callback's Reentrant mode lets them run on Windows.
        /// </summary>
        class CallbackQueue : INotification
        {
            static readonly OnlinePatchTrace Log = new OnlinePatchTrace("NotifierApplication.CallbackQueue", "SvcComms");

            readonly INotification _callback;
            Task _last = Task.FromResult(0);

            CallbackQueue(INotification callback)
            {
                _callback = callback;
            }

            public static InstanceContext Around(InstanceContext callbackInstance)
            {
                return new InstanceContext(new CallbackQueue((INotification)callbackInstance.GetServiceInstance()));
            }

            void Enqueue(Action callback)
            {
                lock (this)
                {
                    _last = _last.ContinueWith(previous =>
                    {
                        try
                        {
                            callback();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Failed to handle a call from the upgrade service: {0}", ex);
                        }
                    });
                }
            }

            public void ShowTrayPopupMessage(NotificationMessageCode messageCode, Mode senderMode, SupportedProduct product)
            {
                Enqueue(() => _callback.ShowTrayPopupMessage(messageCode, senderMode, product));
            }

            public void ShutdownApplication()
            {
                Enqueue(_callback.ShutdownApplication);
            }

            public void NotifyTerminalConnected(int count)
            {
                Enqueue(() => _callback.NotifyTerminalConnected(count));
            }

            public void OnStatusChanged()
            {
                Enqueue(_callback.OnStatusChanged);
            }

            public void ShowUpgradeInitiated(Mode senderMode, SupportedProduct product, DateTime kickoffUtcTime)
            {
                Enqueue(() => _callback.ShowUpgradeInitiated(senderMode, product, kickoffUtcTime));
            }

            public void ShowRemoteUpgradeMessage(SupportedProduct productToUpgrade)
            {
                Enqueue(() => _callback.ShowRemoteUpgradeMessage(productToUpgrade));
            }

            public void CloseRemoteUpgradeMessage()
            {
                Enqueue(_callback.CloseRemoteUpgradeMessage);
            }
        }
    }
}
