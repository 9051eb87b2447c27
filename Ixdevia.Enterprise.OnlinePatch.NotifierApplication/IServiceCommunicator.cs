using System;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.BITS;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    /// <summary>
    /// Each member reports errors its own way, as its summary says: a flag value, a false result, a
    /// message string or an exception. Callers must check each one in that member's manner.
    /// </summary>
    public interface IServiceCommunicator
    {
        /// <summary>
        /// Reconnects to the upgrader service. 
        /// </summary>
        void Reconnect();


        /// <summary>
        /// Gets the upgrade status.
        /// 
        /// Errors are reported by setting <see cref="UpgradeStatus.Result"/> to <see cref="OperationResult.Error"/>.
        /// </summary>
        /// <returns>The upgrade status.</returns>
        UpgradeStatus GetStatus();

        /// <summary>
        /// Invokes the checking for down client terminals operation on the upgrader service.
        /// 
        /// Errors are reported by returning -1.
        /// </summary>
        /// <returns>The number of down client terminals that were restarted, or -1 if there were errors.</returns>
        int CheckForDownClientTerminals();

        /// <summary>
        /// Invokes the notifier callback channel registration operation on the upgrader service.
        /// 
        /// Errors are reported by throwing an exception.
        /// </summary>
        Mode RegisterNotifierCallbackChannel();

        /// <summary>
        /// Invokes the checking for updates operation on the upgrader service.
        /// 
        /// Errors are reported by returning false.
        /// </summary>
        /// <returns>True when successful, false when otherwise.</returns>
        bool TryCheckForUpdatesFromIxdevia();

        /// <summary>
        /// Invokes the downloading operation on the upgrader service for the specified product.
        /// 
        /// Errors are reported by returning false.
        /// </summary>
        /// <param name="inputSignal">The input signal (internal/external).</param>
        /// <param name="product">The product.</param>
        /// <returns>True when successful, false when otherwise.</returns>
        bool TryDownloadUpdates(InputSignal inputSignal, SupportedProduct product);

        /// <summary>
        /// Invokes the installation operation on the upgrader service for the specified product.
        /// 
        /// Errors are reported by returning false.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <returns>True when successful, false when otherwise.</returns>
        bool TryInstallUpdates(SupportedProduct product);

        /// <summary>
        /// Invokes the timer which will periodically report the upgrade status to UpView.
        /// 
        /// Errors are reported by returning false.
        /// </summary>
        /// <returns>True when successful, false when otherwise.</returns>
        bool TryStartReportUpgradeStatusTimer();

        /// <summary>
        /// Invokes the get configuration operation on the upgrader service for the specified product and version type.
        /// 
        /// Errors are reported by returning the exception message.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <param name="versionType">Type of the version.</param>
        /// <param name="keyName">Name of the key.</param>
        /// <returns>The value of the specified key when successful; the exception message when otherwise.</returns>
        string GetConfigurationValue(SupportedProduct product, UpgradePackageVersionType? versionType, string keyName);

        /// <summary>
        /// Invokes the set configuration operation on the upgrader service for the specified product and version type.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <param name="versionType">Type of the version.</param>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="value">The value.</param>
        void SetConfigurationValue(SupportedProduct product, UpgradePackageVersionType? versionType, string keyName, string value);
    }
}
