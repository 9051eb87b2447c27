/*
 * Service contract offered to the notifier, with INotification as its callback contract.
 * SessionMode.Required gives each client a session, and the service can call back over that same
 * session channel. Operations cover checking, downloading and installing updates, status, terminal
 * checks and per-product configuration values.
 */
using System.ServiceModel;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.BITS;

namespace Ixdevia.Enterprise.OnlinePatch
{
	[ServiceContract(CallbackContract = typeof(INotification), SessionMode = SessionMode.Required)]
	public interface INotifierServer
	{
		[OperationContract]
		Mode RegisterNotifierCallbackChannel();

		[OperationContract]
		bool TryCheckForUpdatesFromIxdevia();

		[OperationContract]
		bool TryDownloadUpdates(InputSignal inputSignal, SupportedProduct product);

		[OperationContract]
		bool TryInstallUpdates(SupportedProduct product);

		[OperationContract]
		UpgradeStatus GetStatus();

		[OperationContract]
		int CheckForDownClientTerminals();

		[OperationContract]
		bool TryStartReportUpgradeStatusTimer();

		/// <summary>
		/// The get and set operations take the version type as a string, while
		/// ClearProductDetailsFromConfiguration takes UpgradePackageVersionType.
		/// </summary>
		[OperationContract]
		string GetConfigurationValue(SupportedProduct product, string versionType, string keyName);

		[OperationContract]
		void SetConfigurationValue(SupportedProduct product, string versionType, string keyName, string value);

		[OperationContract]
		void ClearProductDetailsFromConfiguration(SupportedProduct product, UpgradePackageVersionType versionType);
	}
}
