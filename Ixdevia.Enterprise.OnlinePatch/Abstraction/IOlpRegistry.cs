/*
 * Registry-backed values. Network role, upgrade status, install progress and terminal credentials
 * can be read and written. Installation path, data directory, live data source and installed
 * versions are read-only. A group of test-mode values, a legacy installation search and installer
 * key creation are also included.
 */
using System;
using System.Collections.Generic;
using Ixdevia.Enterprise.OnlinePatch.Application;
namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{

	public interface IOlpRegistry
	{
		NetworkStatus NetworkStatus { get; set; }
		UpgraderApplicationStatus UpgradeStatus { get; set; }
		InstallProgressStatus UpgradeProgress { get; set; }
		string TerminalUsername { get; set; }
		string TerminalPassword { get; set; }
		string IxdeviaInstallationPath { get; }
		string DefaultSqlDataDirectory { get; }
		DataSource LiveDataSource { get; }
		Version InstalledPosVersion { get; }
		Version InstalledUpgradeServiceVersion { get; }

		string GetExecutablePathForService(string serviceName);

		List<string> FindLegacyInstallations();

		/// <summary>
		/// The test-mode and OlpAllowAnyDbDirectory members below are read-only, so this interface
		/// cannot change them.
		/// </summary>
		bool IsTestMode { get; }

		bool OlpAllowAnyDbDirectory { get; }
		string TestModeSerialNumber { get; }
		Version TestModePosVersion { get; }
		Version TestModeOlpVersion { get; }
		Version TestModeSabVersion { get; }

		bool TryCreateInstallerKey();
	}
}
