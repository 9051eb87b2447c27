/*
 * Service-to-service WCF contract between update service instances on different terminals. It
 * covers broadcasting and stopping the killer thread, starting the install on the database
 * terminal, and registering client IP addresses. It also covers serving the configuration file and
 * installer packages, checking a client version against the server and reporting upgrade status
 * back.
 */
using System;
using System.ServiceModel;
using Ixdevia.Enterprise.OnlinePatch.Application;
using System.IO;

namespace Ixdevia.Enterprise.OnlinePatch
{
	[ServiceContract]
	public interface IUpgradeServiceForService
	{
		[OperationContract]
		void ShowUpgradeInitiated(SupportedProduct product, DateTime kickoffUtcTime);

		[OperationContract]
		void StartKillerThread(SupportedProduct productToUpgrade);

		[OperationContract]
		void StopKillerThread();

		/// <summary>
		/// Returns the resulting application status and sets isDbMachineUpgradeReported through the
		/// out parameter.
		/// </summary>
		[OperationContract]
		UpgraderApplicationStatus StartInstallOnDatabaseTerminal(SupportedProduct product, NewPatchDetails patchDetails, out bool isDbMachineUpgradeReported);

		[OperationContract]
		UpgraderApplicationStatus VerifyClientStatus();

		[OperationContract]
		void RegisterIpAddress(string clientTerminalIpAddress);

		[OperationContract]
		byte[] GetConfigurationFile();

		/// <summary>
		/// Returns the package as a Stream rather than a byte array, unlike GetConfigurationFile.
		/// </summary>
		[OperationContract]
		Stream GetInstallerPackageFile(string patchFileName);

		/// <summary>
		/// Returns whether the check succeeded. patchDetails is filled through the out parameter.
		/// </summary>
		[OperationContract]
		bool TryCheckForUpdatesFromServerTerminal(SupportedProduct product, Version currentVersionOnClientTerminal, out NewPatchDetails patchDetails);

		[OperationContract]
		bool TryReportUpgradeStatus(UpgraderApplicationStatus applicationStatus, string installerError, string databaseError, int patchDetailsId, string terminalName);

		[OperationContract]
		void PrepareTerminalsForUpgrade(SupportedProduct product, DateTime kickoffUtcTime);

		[OperationContract]
		void BeginBroadcastStartKillerThread(SupportedProduct product);

		[OperationContract]
		void BeginBroadcastStopKillerThread();

		[OperationContract]
		bool CreateTerminalAccount(string userName, string decryptedPassword);
	}
}
