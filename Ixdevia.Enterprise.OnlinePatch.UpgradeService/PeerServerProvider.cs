using System;
using System.ServiceModel;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
  /// <summary>
  ///   Provides a <see cref="PeerServer" /> instance for communication between Ixdevia Online Upgrader
  ///   service instances. Note that unlike the HTTP server for Ixdevia Online, Ixdevia Online Entry and peer
  ///   servers do not share an underlying instance.
  /// </summary>
  public class PeerServerProvider : IServerProvider
  {
    private static readonly OnlinePatchTrace Log = 
      new OnlinePatchTrace("UpgradeService.PeerServerProvider", "PSProvider");

    
    private readonly InstanceProviderBehavior<PeerServer> _peerBehavior;
    private UpgraderCore _core;
    
    /// <summary>
    ///   Creates a new instance of PeerServerProvider.
    /// </summary>
    public PeerServerProvider(OlpConfig configSettings,
                              INotifierClientManager notifierClientManager,
                              IPeerClientManager peerClientManager,
                              IOlpEnvironment environment,
                              IFileSystem disk,
                              IDatabaseHelper database)
    {
      // The factory reads _core when WCF builds each instance, so it sees the core set later in
      // CreateServiceHost.
      _peerBehavior = new InstanceProviderBehavior<PeerServer>(() => new PeerServer(_core, configSettings,
                                                                                    notifierClientManager,
                                                                                    peerClientManager,
                                                                                    environment, disk, database));
    }



    /// <summary>
    ///   Creates a new PeerServer and calls <see cref="ServiceHost.Open()" /> to start it.
    /// </summary>
    /// <param name="core">The UpgraderCore that owns the communication service instance.</param>
    /// <param name="communicator">The UpgraderCore's <see cref="ICommunicationsProvider" />.</param>
    /// <returns>A running PeerServer that communicates with the provided UpgraderCore.</returns>
    public IServiceHostController CreateServiceHost(UpgraderCore core, ICommunicationsProvider communicator)
    {
      if (core == null)
        throw new ArgumentNullException("core");

      // Must be set before Open, since the first call may build a PeerServer that needs the core.
      _core = core;
      
      try {
        var serviceHost = new ServiceHost(typeof (PeerServer));
        _peerBehavior.AddToAllContracts(serviceHost);

        // A short close timeout keeps service shutdown from waiting on slow peers.
        serviceHost.CloseTimeout = TimeSpan.FromSeconds(1);
        serviceHost.Open();
        
        // Failures below return null instead of throwing; callers must check for it.
        return new ServiceHostController(serviceHost);
      } catch (AddressAlreadyInUseException) {
        Log.Error("AddressAlreadyInUseException - Failed to open service host");
        // Usually means another instance already listens on the configured address.
        return null;
      } catch (Exception ex) {
        Log.Error("Exception while starting UpgraderCore: {0}", ex);
        return null;
      }
    }
  }
}
