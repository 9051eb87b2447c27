/*
 * Handles the calls that peer terminals make to this machine's upgrade service and passes each one
 * to the shared UpgraderCore, the notifier and peer client managers, the configuration, the disk
 * or the database. Terminals register their address, ask whether a newer package exists, download
 * the configuration file and the installer package, and report their upgrade status. The
 * database-machine path takes new patch details, stores them in configuration and starts the local
 * upgrade. Killer-thread requests run locally, and the broadcast variants also reach registered
 * peers through the peer client manager, which is given the database machine endpoint. Every
 * public call runs inside a debug log scope tagged with the caller's address.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService {

	/// <summary>
	/// Keeps no upgrade state of its own, so status, product version and the database machine
	/// endpoint are always read from UpgraderCore at call time.
	/// </summary>
	public class PeerServer : IUpgradeServiceForService {
		/// <summary>
		/// Static, so one trace source is shared by every instance.
		/// </summary>
		private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("UpgradeService.PeerServer", "PeerServer");

		private readonly UpgraderCore _upgraderCore;
		private readonly OlpConfig _configSettings;
		private readonly INotifierClientManager _notifierClientManager;
		private readonly IPeerClientManager _peerClientManager;
		private readonly IOlpEnvironment _environment;
		private readonly IFileSystem _disk;
		private readonly IDatabaseHelper _database;

		public PeerServer( UpgraderCore upgraderCore, OlpConfig configSettings, INotifierClientManager notifierClientManager,
						   IPeerClientManager peerClientManager, IOlpEnvironment environment,
						   IFileSystem disk, IDatabaseHelper database ) {

			// Each checked argument throws before any field is assigned.
			ExceptionHelper.ThrowIfNull( "upgraderCore", upgraderCore );
			ExceptionHelper.ThrowIfNull( "configSettings", configSettings );
			ExceptionHelper.ThrowIfNull( "notificationCallback", notifierClientManager );
			ExceptionHelper.ThrowIfNull( "environment", environment );
			ExceptionHelper.ThrowIfNull( "disk", disk );
			ExceptionHelper.ThrowIfNull( "database", database );

			_upgraderCore = upgraderCore;
			_configSettings = configSettings;
			_notifierClientManager = notifierClientManager;
			_peerClientManager = peerClientManager;
			_environment = environment;
			_disk = disk;
			_database = database;
		}

		/// <summary>
		/// Shows the notice on this machine only, in client mode; PrepareTerminalsForUpgrade is the
		/// call that fans it out.
		/// </summary>
		public void ShowUpgradeInitiated(SupportedProduct product, DateTime kickoffUtcTime) {
			using (Log.DebugScoped("Client {0} called ShowUpgradeInitiated({1}, {2})", _environment.ClientAddress, product, kickoffUtcTime)) {
				_notifierClientManager.ShowUpgradeInitiated(Mode.Client, product, kickoffUtcTime);
			}
		}

		public void StartKillerThread(SupportedProduct productToUpgrade) {
			using (Log.DebugScoped("Client {0} called StartKillerThread({1})", _environment.ClientAddress, productToUpgrade)) {
				_upgraderCore.StartKillerThreadForRemoteUpgrade(productToUpgrade);
			}
		}

		public void StopKillerThread() {
			using (Log.DebugScoped("Client {0} called StopKillerThread", _environment.ClientAddress)) {
				_upgraderCore.StopKillerThreadForRemote();
			}
		}

		/// <summary>
		/// The checks run in a fixed order. A busy or unknown status, or a missing package name,
		/// returns the current status untouched. A local version that is already current returns
		/// success. In Normal state, a pending installer that already exists returns
		/// UpgradeInProgress. Only after all of these are the details stored and the install
		/// started.
		/// </summary>
		public UpgraderApplicationStatus StartInstallOnDatabaseTerminal(SupportedProduct product, NewPatchDetails patchDetails, out bool isDbMachineUpgradeReported) {
			using (var scope = Log.DebugScoped("Client {0} called StartInstallOnDatabaseTerminal({1}, {2})", _environment.ClientAddress, product, patchDetails.PatchDetailsId)) {
				// Set first so every return path leaves the out value defined; only the
				// already-current branch can set it to true.
				isDbMachineUpgradeReported = false;
				var upgraderApplicationStatus = _upgraderCore.ApplicationStatus;
				if (upgraderApplicationStatus == UpgraderApplicationStatus.UpgradeInProgress ||
					upgraderApplicationStatus == UpgraderApplicationStatus.Unknown ||
					upgraderApplicationStatus == UpgraderApplicationStatus.DbMachineUpgradeInProgress ||
					String.IsNullOrEmpty( patchDetails.PackageFileName )) {
					// Either application upgrade is ConnectionError or DBinuse and or
					// the upgradeservice is busy running other upgrade in progress.
					// or there was no installer found
					scope.Result = upgraderApplicationStatus;
					return upgraderApplicationStatus;
				}

				// Example: local 4.2 and available 4.2 means 4.2 >= 4.2, so success is returned
				// and nothing is installed.
				if (_upgraderCore.GetProductVersion( product ) >= patchDetails.AvailableVersion) {
					// Version to be patched is lower or equal to the DLL version on this computer, nothing to be done.
					isDbMachineUpgradeReported = _upgraderCore.IsDatabaseMachineUpgradeReported;
					// Clearing the flag after reading it means the reported state is handed to one
					// caller only; a repeat call gets false.
					_upgraderCore.IsDatabaseMachineUpgradeReported = false;
					scope.Result = UpgraderApplicationStatus.UpgradeSuccess;
					return UpgraderApplicationStatus.UpgradeSuccess;
				}

				// Only the file name is kept, so the package stays inside the pending folder.
				patchDetails.PackageFileName = Path.GetFileName( patchDetails.PackageFileName );
				// Only Normal status checks for a pending copy; any other status that passed the
				// first check goes straight to starting the install.
				if (upgraderApplicationStatus == UpgraderApplicationStatus.Normal) {
					// Built from the bare file name produced above, so the path always sits
					// directly in the pending folder.
					string installerPath = Constants.PendingUpgradePath + @"\" + patchDetails.PackageFileName;
					if (_disk.FileExists( installerPath )) {
						// Installer exists here and being copied by another terminal
						Log.Debug( "Patch file ({0}) already exists, so upgrade is in progress.", installerPath );
						scope.Result = UpgraderApplicationStatus.UpgradeInProgress;
						return UpgraderApplicationStatus.UpgradeInProgress;
					}
				}
				// Everything looks good so get things started.
				// Copy the new patch details
				_configSettings[product].Available.CopyFromNewPatchDetails( patchDetails );
				Log.Info( "Got new patch details from the server terminal" );

				// The new details are already in the product's Available entry by the time the
				// upgrade is initiated.
				_upgraderCore.InitiateDbMachineUpgrade();

				// In most cases application status will return Upgrade_InProgress
				scope.Result = _upgraderCore.ApplicationStatus;
				// Read again after initiation, so the caller sees whatever status initiation left
				// behind.
				return _upgraderCore.ApplicationStatus;
			}
		}

		/// <summary>
		/// Read-only probe; it changes no state.
		/// </summary>
		public UpgraderApplicationStatus VerifyClientStatus() {
			using (var scope = Log.DebugScoped("Client {0} called VerifyClientStatus", _environment.ClientAddress)) {
				var applicationStatus = _upgraderCore.ApplicationStatus;
				scope.Result = applicationStatus;
				return applicationStatus;
			}
		}

		#region Terminal management

		public void RegisterIpAddress( string clientTerminalIpAddress ) {
			using (Log.DebugScoped("Client {0} called Register({1})", _environment.ClientAddress, clientTerminalIpAddress)) {
				string endpoint = string.Format( CultureInfo.InvariantCulture, "net.tcp://{0}:{1}/UpgradeService",
												 clientTerminalIpAddress, Constants.PortNumber );
				// Everything below runs only when RegisterIp returns true; otherwise the call does
				// nothing more.
				if (_peerClientManager.RegisterIp( endpoint )) {
					_notifierClientManager.SendTerminalCount( _peerClientManager.ClientCount );

					// A terminal that joins during an upgrade gets its killer thread started. In
					// any other state it is told to stop, so a terminal that joins after an
					// upgrade is not left in a killed state.
					if (_upgraderCore.ApplicationStatus == UpgraderApplicationStatus.UpgradeInProgress ||
						_upgraderCore.ApplicationStatus == UpgraderApplicationStatus.DbMachineUpgradeInProgress) {
						// Plain string equality, so an endpoint written differently from the
						// stored address counts as a different machine.
						if (endpoint != _upgraderCore.DatabaseMachineEndpointAddress) {
							Log.Debug( "Starting killer thread on client endpoint: {0}", endpoint );
							_peerClientManager.StartKillerThreadOnEndpoint( _upgraderCore.ProductToUpgrade, endpoint );
						}
					}
					else {
						Log.Debug( "Stopping killer thread on client endpoint: {0}", endpoint );
						_peerClientManager.StopKillerThreadOnEndpoint( endpoint );
					}

					Log.Info( String.Format( "Client {0} has registered. Total {1} client(s) connected", clientTerminalIpAddress, _peerClientManager.ClientCount ) );
				}
			}
		}

		#endregion

		#region Configuration file & installer file transfers

		/// <summary>
		/// Any failure while reading or saving is logged and null is returned, so callers must
		/// handle null rather than an empty array.
		/// </summary>
		public byte[] GetConfigurationFile() {
			using (Log.DebugScoped("Client {0} called GetConfigurationFile", _environment.ClientAddress)) {
				byte[] configFileData = null;
				try {
					using (var ms = new MemoryStream()) {
						XmlDocument doc = _configSettings.ReadConfigurationFile();
						doc.Save( ms );
						configFileData = ms.ToArray();
					}
				} catch (Exception ex) {
					Log.Error( "Error occured while reading configuration file for client: {0}", ex );
				}
				return configFileData;
			}
		}

		/// <summary>
		/// Returns Stream.Null, never null, for an empty or unknown name. The caller owns the
		/// returned FileStream and must dispose it; the log scope closes before the stream is read.
		/// </summary>
		public Stream GetInstallerPackageFile( string patchFileName ) {
			using (Log.DebugScoped("Client {0} called GetInstallerPackageFile({1})", _environment.ClientAddress, patchFileName)) {
				if (String.IsNullOrEmpty( patchFileName )) {
					return Stream.Null;
				}

				string patchFilePath = GetPatchPath( patchFileName );
				if (patchFilePath == null) {
					Log.Warn( "Could not find {0} in the pending or archived installer directories.", patchFileName );
					return Stream.Null;
				}

				Log.Debug( "Loading package file from {0}", patchFilePath );
				return new FileStream( patchFilePath, FileMode.Open, FileAccess.Read );
			}
		}

		#endregion

		/// <summary>
		/// Returns false, with patchDetails left null, when the server's Client package is not
		/// newer or rollout is inactive. Example: available 5.1 and client 5.1 means 5.1 &lt;= 5.1,
		/// so the result is false.
		/// </summary>
		public bool TryCheckForUpdatesFromServerTerminal(SupportedProduct product, Version currentVersionOnClientTerminal, out NewPatchDetails patchDetails) {
			using (var scope = Log.DebugScoped("Client {0} called Check({1}, {2})", _environment.ClientAddress, product, currentVersionOnClientTerminal)) {
				patchDetails = null;
				IOlpConfigPackage availableUpgradePackage = _configSettings[product].Client;
				if (availableUpgradePackage.ProductVersion <= currentVersionOnClientTerminal) {
					scope.Result = string.Format( CultureInfo.InvariantCulture, "false: avail ({0}) <= installed ({1})", availableUpgradePackage.ProductVersion, currentVersionOnClientTerminal );
					return false;
				}
				if (!_configSettings[product].IsRolloutActive) {
					scope.Result = "false: not rolling out yet";
					return false;
				}
				// The size comes from a disk lookup in the pending and then the archived folder;
				// it is 0 when neither holds the file.
				patchDetails = new NewPatchDetails {
					Product = product,
					UpgradeAvailable = true,
					PatchStatus = PatchStatusCode.Normal,
					ReleaseNotesLink = string.Empty,
					AvailableVersion = availableUpgradePackage.ProductVersion,
					PatchDetailsId = availableUpgradePackage.PatchDetailsId,
					PatchType = availableUpgradePackage.PatchType,
					PackageFileName = availableUpgradePackage.PackageFileName,
					CommandlineArgs = availableUpgradePackage.CommandLineArgs,
					FileChecksumValue = availableUpgradePackage.FileChecksum,
					PackageFileSize = GetFileSize( availableUpgradePackage.PackageFileName ),
					SerialNumber = availableUpgradePackage.SerialNumber,
					FileLocation = availableUpgradePackage.PackageFileLocation,
					PatchName = availableUpgradePackage.PatchName
				};
				scope.Result = "true: Patch id " + availableUpgradePackage.PatchDetailsId + " v: " + availableUpgradePackage.ProductVersion;
				return true;
			}
		}

		/// <summary>
		/// The pending folder comes first and the archived folder is the fallback. The result is
		/// null when the name resolves outside a folder or the file is in neither.
		/// </summary>
		private string GetPatchPath( string patchFileName ) {
			string patchFilePath = CombineWithinFolder( Constants.PendingUpgradePath, patchFileName );
			if (patchFilePath == null || !_disk.FileExists( patchFilePath )) {
				// could be a previously (possibly partial) deployed patch
				patchFilePath = CombineWithinFolder( Constants.ArchivedInstallerPath, patchFileName );
			}
			if (patchFilePath == null || !_disk.FileExists( patchFilePath )) {
				return null;
			}
			return patchFilePath;
		}

		/// <summary>
		/// Example: base C:\Pending and name ..\x.msi resolve to C:\x.msi, which does not start
		/// with C:\Pending\, so the result is null. The trailing separator stops C:\PendingOld\a
		/// from matching C:\Pending. The match ignores case, and the unnormalized combined path is
		/// returned.
		/// </summary>
		private static string CombineWithinFolder( string baseFolder, string fileName ) {
			string combined = Path.Combine( baseFolder, fileName );
			// An empty base folder is treated as the current directory, both here and for the full
			// path below.
			string basePath = Path.GetFullPath( String.IsNullOrEmpty( baseFolder ) ? "." : baseFolder );
			if (!basePath.EndsWith( Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal )) {
				basePath += Path.DirectorySeparatorChar;
			}
			string fullPath = Path.GetFullPath( String.IsNullOrEmpty( baseFolder ) ? Path.Combine( ".", fileName ) : combined );
			if (!fullPath.StartsWith( basePath, StringComparison.OrdinalIgnoreCase )) {
				return null;
			}
			return combined;
		}

		/// <summary>
		/// Returns 0 when the file is not found, so a zero size means there is no package on disk.
		/// </summary>
		private long GetFileSize( string patchFileName ) {
			string installerPath = this.GetPatchPath( patchFileName );
			if (installerPath != null) {
				return _disk.GetFileLength( installerPath );
			}
			return 0;
		}

		/// <summary>
		/// Always returns true; an exception from ReportUpgradeStatus propagates instead of
		/// producing false. The error texts are truncated to 48 characters for the log only; the
		/// full strings are passed on.
		/// </summary>
		public bool TryReportUpgradeStatus( UpgraderApplicationStatus applicationStatus, string installerError, string databaseError, int patchDetailsId, string terminalName ) {
			using (Log.DebugScoped("Client {0} called TryReportUpgradeStatus({1}, <{2}>, <{3}>, {4}, {5})", _environment.ClientAddress, applicationStatus, installerError.Truncate( 48 ), databaseError.Truncate( 48 ), patchDetailsId, terminalName)) {
				_upgraderCore.ReportUpgradeStatus( applicationStatus, installerError, databaseError, patchDetailsId, false, terminalName );
				return true;
			}
		}

		public void PrepareTerminalsForUpgrade( SupportedProduct productToUpgrade, DateTime kickoffUtcTime ) {
			using (Log.DebugScoped("Client {0} called PrepareTerminalsForUpgrade({1})", _environment.ClientAddress, productToUpgrade)) {
				// Only the POS product triggers the broadcast and the local notice; any other
				// product makes the call do nothing.
				if (SupportedProduct.POS == productToUpgrade) {
					_peerClientManager.BroadCast_ShowUpgradeInitiated( _upgraderCore.DatabaseMachineEndpointAddress, productToUpgrade, kickoffUtcTime );
					_notifierClientManager.ShowUpgradeInitiated( Mode.Client, productToUpgrade, kickoffUtcTime );
				}
			}
		}

		/// <summary>
		/// Order: the local killer thread starts, then the broadcast to peers, then the in-progress
		/// flag is set.
		/// </summary>
		public void BeginBroadcastStartKillerThread(SupportedProduct productToUpgrade) {
			using (Log.DebugScoped("Client {0} called BeginBroadcastStartKillerThread({1})", _environment.ClientAddress, productToUpgrade)) {
				// Start the kill thread on this machine
				_upgraderCore.StartKillerThreadForRemoteUpgrade(productToUpgrade);
				// Start the kill thread on all terminal machines
				_peerClientManager.BroadCast_StartKillerThread(_upgraderCore.DatabaseMachineEndpointAddress, productToUpgrade);
				// Since the upgrade process has begun on the client machines, set this status to true
				_upgraderCore.IsDatabaseMachineUpgradeInProgress = true;
			}
		}

		/// <summary>
		/// Peers are stopped first, then this machine through StopKillerThread.
		/// </summary>
		public void BeginBroadcastStopKillerThread() {
			using (Log.DebugScoped("Client {0} called BeginBroadcastStopKillerThread", _environment.ClientAddress)) {
				_peerClientManager.BroadCast_StopKillerThread(_upgraderCore.DatabaseMachineEndpointAddress);
				StopKillerThread();
			}
		}

		/// <summary>
		/// Any database exception is logged and becomes false; only the user name is logged, never
		/// the password.
		/// </summary>
		public bool CreateTerminalAccount( string userName, string decryptedPassword ) {
			using (Log.DebugScoped("Client {0} called CreateTerminalAccount({1}, ...)", _environment.ClientAddress, userName)) {
				try {
					_database.CreateTerminalAccount( userName, decryptedPassword );

					Log.Info( "Created terminal account for {0}", userName );

					return true;
				} catch (Exception ex) {
					Log.Error( "Error creating terminal account for {0}: {1}", userName, ex );
					return false;
				}
			}
		}
	}
}
