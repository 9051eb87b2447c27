/*
 * Runs one product upgrade in the worker process and declares interfaces used around it. Upgrade
 * takes over from the service in two handshakes and prepares the installer from the product's
 * downloaded package in the config. It then holds the upgrade-in-progress mutex while product
 * processes are suppressed, the installer is started and its completion is awaited. Whatever
 * happens inside the mutex, the process killer is stopped and the product's processes are
 * restarted before returning. The interfaces cover opening the notifier service host, discovering
 * the service mode and database server, and setting up, invoking and cleaning up a worker.
 */
using System;
using System.ServiceProcess;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public class UpgradeWorker
    {
        /// <summary>
        /// Limit on waiting for the installer; WaitForCompletion receives it as 60 * 60 * 1000 =
        /// 3,600,000 ms.
        /// </summary>
        private const int MaxUpgradeDurationMinutes = 60;
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.UpgradeWorker", "UWorker");
        private readonly OlpConfig _configSettings;
        private readonly IProcessKiller _processKiller;
        private readonly ProductManager _productManager;
        private readonly IFileSystem _disk;
        private readonly IClock _clock;
        private readonly IOlpRegistry _registry;
        private readonly IProcessController _processController;

        public UpgradeWorker(OlpConfig configSettings, IProcessKiller processKiller, ProductManager productManager, IFileSystem disk, IClock clock, IOlpRegistry registry, IProcessController processController)
        {
            if (configSettings == null) 
                throw new ArgumentNullException("configSettings");
            if (processKiller == null)
                throw new ArgumentNullException("processKiller");
            if (productManager == null)
                throw new ArgumentNullException("productManager");
            if (disk == null)
                throw new ArgumentNullException("disk");
            if (clock == null)
                throw new ArgumentNullException("clock");
            if (registry == null)
                throw new ArgumentNullException("registry");

            _configSettings = configSettings;
            _processKiller = processKiller;
            _productManager = productManager;
            _disk = disk;
            _clock = clock;
            _registry = registry;
            _processController = processController;
        }

        public bool Upgrade(SupportedProduct productToUpgrade, Mode serviceMode)
        {
            using (Log.LogicalOp("OLP: Running UpgradeWorker {0} ({1}) for {2} ({3}).", VersionUtil.GetExeVersion(), VersionUtil.GetExeRevision(), productToUpgrade, serviceMode))
            {
                var product = _productManager.GetProvider(productToUpgrade);
                // The serial number and the package both come from the product's Downloaded entry
                // in the config.
                var serialNumber = _configSettings[productToUpgrade].Downloaded.SerialNumber;
                var package = _configSettings[productToUpgrade].Downloaded;
                
                // If this first handshake fails, the method has not yet prepared anything or
                // stopped any process.
                if (!UpgradeWorkerSynchronization.NotifyServiceThatWorkerIsRunning())
                {
                    Log.Warn("Could not receive handover from upgrade service within timeout period");
                    return false;
                }

                var productUpgrader = new ProductUpgrader(_disk, _clock, _processController);

                if (!productUpgrader.PrepareUpgrade(
                        productToUpgrade,
                        package.PackageFileName,
                        package.CommandLineArgs,
                        serialNumber))
                {
                    Log.Error("Could not prepare upgrade, returning control to service");
                    return false;
                }

                // Reached only after preparation succeeded, so a failed preparation returns before
                // the service is told the upgrade started.
                if (!UpgradeWorkerSynchronization.NotifyServiceThatWorkerStartedUpgradeAndAwaitServiceShutdown())
                {
                    Log.Error("Upgrade service failed to acknowledged handover to the upgrade worker");
                    return false;
                }

                // Started before the mutex is taken and before the installer runs, so the
                // product's executables are being suppressed for this service mode when the
                // upgrade begins.
                _processKiller.Start(product.ProductRelatedExes, serviceMode, false);
                
                using (UpgradeWorkerSynchronization.LockUpgradeInProgressMutex())
                {
                    try
                    {
                        _clock.Sleep(2000); // yield thread

                        if (!productUpgrader.Upgrade())
                        {
                            Log.Error("Upgrade failed to start");
                            // Status becomes UpgradeFailed only when the installer could not be
                            // started; the finally block still restarts the processes.
                            _registry.UpgradeStatus = UpgraderApplicationStatus.UpgradeFailed;
                            return false;
                        }

                        // Stopped once the installer has started, before the long wait; the
                        // finally block calls Stop again, which covers the paths that return
                        // before this line.
                        _processKiller.Stop();

                        var hasCompleted = productUpgrader.WaitForCompletion(MaxUpgradeDurationMinutes * 60 * 1000);
                        if (!hasCompleted)
                        {
                            Log.Error("Upgrade did not complete within {0} minutes - aborting", MaxUpgradeDurationMinutes);
                            productUpgrader.Abort();
                            // Overwrites the status only if it still reads UpgradeInProgress, so a
                            // final status already recorded is kept.
                            if (_registry.UpgradeStatus == UpgraderApplicationStatus.UpgradeInProgress)
                                _registry.UpgradeStatus = UpgraderApplicationStatus.UpgradeFailed;
                            return false;
                        }
                    }
                    finally
                    {
                        // Runs on every exit from the try, including the early returns, so
                        // processes are restarted after both failed and completed upgrades. The
                        // mutex is released afterwards, when the enclosing using block ends.
                        Log.Debug("Released upgrade lock");
                        _processKiller.Stop();
                        _processKiller.RestartProcesses();
                    }
                    
                }
                
                Log.Debug("Upgrade completed - restarting programs");
                // True means the installer started and WaitForCompletion reported completion
                // within the limit.
                return true;
            }
        }
    }

    /// <summary>
    /// Implemented by NotifierServerProvider, which returns null when the host cannot be opened.
    /// </summary>
    public interface IServerProvider
    {
        IServiceHostController CreateServiceHost(UpgraderCore core, ICommunicationsProvider communicator);
    }

    public interface IServiceModeDiscovery
    {
        string GetDatabaseServerName();
        /// <summary>
        /// Returns the mode and also reports isHosControlledSite through the out parameter.
        /// </summary>
        Mode DetermineServiceRunningMode(out bool isHosControlledSite);
        bool TryFindServerFromRegistry(bool rediscovery);
    }

    public interface IUpgradeWorkerSetup
    {
        bool SetupWorker();
        bool InvokeWorker(SupportedProduct productToUpgrade, Mode serviceMode);
        bool CleanupWorker();
    }
}
