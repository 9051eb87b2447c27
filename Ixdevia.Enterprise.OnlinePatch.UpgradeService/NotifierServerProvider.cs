/*
 * Opens a WCF service host for NotifierServer with instances built by a factory, so each server
 * gets the upgrader core, the communicator and the dependencies given to the constructor. The core
 * and communicator are stored only when CreateServiceHost runs. The factory reads them when it
 * runs, so that call must come before any server instance is created.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public class NotifierServerProvider : IServerProvider
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.NotifierServerProvider", "NSProvider");
        private readonly InstanceProviderBehavior<NotifierServer> _behavior;
        private UpgraderCore _core;
        private ICommunicationsProvider _communicator;

        public NotifierServerProvider(OlpConfig config, INotifierClientManager notifierClientManager, IDownloadManager downloadManager, IOlpRegistry registry, IDatabaseHelper databaseHelper)
        {
            // The lambda reads the _core and _communicator fields when it is invoked, not the null
            // values they hold at construction.
            _behavior = new InstanceProviderBehavior<NotifierServer>(
                () => new NotifierServer(_core, config, _communicator, notifierClientManager, downloadManager, registry, databaseHelper)
            );
        }

        public IServiceHostController CreateServiceHost(UpgraderCore core, ICommunicationsProvider communicator)
        {
            if (core == null)
                throw new ArgumentNullException("core");
            if (communicator == null)
                throw new ArgumentNullException("communicator");
            _core = core;
            _communicator = communicator;

            try
            {
                var serviceHost = new ServiceHost(typeof(NotifierServer));
                _behavior.AddToAllContracts(serviceHost);

                serviceHost.Open();
                return new ServiceHostController(serviceHost);
            }
            catch (AddressAlreadyInUseException)
            {
                // Open failures are logged and reported as a null controller instead of being
                // thrown, so callers must check for null.
                Log.Error("AddressAlreadyInUseException - Failed to open service host");
                return null;
            }
            catch (Exception e)
            {
                Log.Error("Exception while starting UpgraderCore: {0}", e);
                return null;
            }
        }
    }
}
