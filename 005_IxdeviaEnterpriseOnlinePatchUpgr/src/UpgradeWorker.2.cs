using System.Net.NetworkInformation;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.BITS;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders;
using log4net;
using ixdevia.com.au.Cryptography;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.OnlineUpgradeServiceFault;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchDownloadBehaviourCodeContract;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchProductContract;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchStatusCodeContract;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchTypeCodeContract;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.UpgradeStatusCodeContract;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.UpgradeStatusContract;
using ixdevia.com.au.Portability;
using ixdevia.com.au.Portability.Interfaces;
using ixdevia.com.au.Portability.Windows.Installer;
using ixdevia.com.au.Utilities;
using ApplicationFault = ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.OnlineUpgradeServiceFault.OnlineUpgradeServiceFault;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public interface IServerProvider
    {
        IServiceHostController CreateServiceHost(UpgraderCore core, ICommunicationsProvider communicator);
    }

    public interface IServiceModeDiscovery
    {
        string GetDatabaseServerName();
        /// <summary>
        /// isHosControlledSite is filled in on every call together with the returned mode.
        /// </summary>
        Mode DetermineServiceRunningMode(out bool isHosControlledSite);
        /// <summary>
        /// rediscovery asks for a fresh lookup rather than reusing a server found earlier.
        /// </summary>
        bool TryFindServerFromRegistry(bool rediscovery);
    }

    /// <summary>
    /// Called in order: SetupWorker, then InvokeWorker, then CleanupWorker; each one returns
    /// whether its step succeeded.
    /// </summary>
    public interface IUpgradeWorkerSetup
    {
        bool SetupWorker();
        bool InvokeWorker(SupportedProduct productToUpgrade, Mode serviceMode);
        bool CleanupWorker();
    }
}
