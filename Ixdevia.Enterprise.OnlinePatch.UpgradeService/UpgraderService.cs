using System;
using System.ServiceModel;
using System.ServiceProcess;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
  /// <summary>
  ///   Windows Service that runs the Ixdevia Upgrader.
  /// </summary>
  public class UpgraderService : ServiceBase
  {
    /// <summary>
    ///   Defines the signature of the method invoked by the UpgraderService when it is ordered to stop.
    /// </summary>
    public delegate void StopSignal();

    /// <summary>
    /// Static, so every service instance in the process shares one logger.
    /// </summary>
    private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.UpgraderService", "UService");


    private readonly UpgraderCore _core;


    /// <summary>
    ///   Creates a new instance of UpgraderService.
    /// </summary>
    /// <param name="core">
    ///   An instance of UpgraderCore (created by the pluggable <see cref="IServerProvider" />).
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///   <para>
    ///     <i>core</i> is <see langword="null" />.
    ///   </para>
    /// </exception>
    public UpgraderService(UpgraderCore core)
    {
      if (core == null)
        throw new ArgumentNullException("core");

      _core = core;
      // The core can ask to stop on its own; this routes that request through the normal service
      // stop path, which raises OnStop.
      _core.StopRequested +=
        (sender, args) => Stop();

      // This name must match the service name used in the provider tables so the upgrader can find
      // and restart itself.
      ServiceName = Constants.UpgradeServiceName;
    }


    /// <summary>
    ///   Occurs when the service is required to stop.
    /// </summary>
    public event StopSignal StopEvent;

    /// <summary>
    ///   Occurs when the service is started.
    ///   <param name="args">
    ///     Startup command line arguments. If the service is started manually, these don't re used;
    ///     the command line arguments of the program's entry point are used.
    ///   </param>
    /// </summary>
    protected override void OnStart(string[] args)
    {
      using (
        Log.LogicalOp(
          "OLP: Starting upgrade service, version {0} ({1})", 
          VersionUtil.GetExeVersion(), 
          VersionUtil.GetExeRevision())) {
        try {
          Log.Debug("Current directory set to base directory: {0}", AppDomain.CurrentDomain.BaseDirectory);

          using (Log.DebugScoped("Initialising UpgraderCore")) {
            // A failed initialise stops the service cleanly instead of throwing, so no error is
            // reported to the service control manager.
            if (!_core.Initialise())
              Stop();
          }
        } catch (Exception e) {
          Log.Error("Error during startup: {0}", e);
          // Rethrown after logging so the service control manager sees the start as failed.
          throw;
        }
      }
    }

    /// <summary>
    ///   Occurs when the service is commanded to stop.
    /// </summary>
    protected override void OnStop()
    {
      Log.Info("Received service stop request!");
      
      // Copy-free null check: with no subscriber the stop request is only logged.
      if (StopEvent != null)
        StopEvent();
    }
  }
}
