using System;
using System.Collections.Generic;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService.ProductProviders
{
  /// <summary>
  ///   Provides patch information about the Ixdevia Automated Backup Tool for the Upgrader.
  /// </summary>
  public class OnlineBackupProvider : IProductProvider
  {
    private const string OnlineBackupExe = "IxdeviaAutomatedBackups";

    private const string OnlineBackupServiceName = "IxdeviaAutomatedBackup";

    private readonly IOlpSystemSettings _olpSystemSettings;
    private readonly IOlpRegistry _registry;
    private readonly IFileSystem _disk;

    /// <summary>
    /// Provides the processes assocaited with the IxdeviaAutomatedBackup service
    /// </summary>
    private readonly TargetProgram[] _onlineBackupRelatedExes = new[] 
      {
        new TargetProgram(OnlineBackupExe, OnlineBackupServiceName)
      };

    /// <summary>
    ///   Creates a new instance of OnlineBackupProvider.
    /// </summary>
    /// <param name="olpSystemSettings">The source of information describing the local system.</param>
    /// <param name="registry">The source of information describing the local Ixdevia Automated Backup Tool installation.</param>
    /// <exception cref="ArgumentNullException">
    ///   <para>
    ///     <i>olpSystemSettings</i> was <see langword="null"/>.
    ///   </para>
    ///   <para><i>-or-</i></para>
    ///   <para>
    ///     <i>registry</i> was <see langword="null"/>.
    ///   </para>
    /// </exception>
    public OnlineBackupProvider(IOlpSystemSettings olpSystemSettings, IOlpRegistry registry, IFileSystem disk)
    {
      if (olpSystemSettings == null)
        throw new ArgumentNullException("OlpSystemSettings");
      if (registry == null)
        throw new ArgumentNullException("registry");
      if (disk == null)
        throw new ArgumentNullException("disk");

      _olpSystemSettings = olpSystemSettings;
      _registry = registry;
      _disk = disk;
    }

    /// <summary>
    ///   Gets the product this provider supplies patch information for.
    /// </summary>
    public SupportedProduct ProductType
    {
      get { return SupportedProduct.OnlineBackup; }
    }

    public bool HasProduct
    {
      get { return true; }
    }

    public bool IsDatabaseLockRequired
    {
      get { return false; }
    }

    /// <summary>
    ///   Gets the serial number identifying the local system.
    /// </summary>
    public string SerialNumber
    {
      get { return _olpSystemSettings.SerialNumber; }
    }

    /// <summary>
    ///   Gets the challenge code identifying the local system.
    /// </summary>
    public string ChallengeCode
    {
      get { return _olpSystemSettings.ChallengeCode; }
    }

    public bool AlwaysAutoDownload
    {
      get { return true; }
    }

    public bool AlwaysAutoInstall
    {
      get { return true; }
    }

    /// <summary>
    ///   Gets a list of <see cref="TargetProgram"/>s that are associated with this product's upgrade.
    ///   <para>
    ///     These processes will be closed down before the upgrade and restarted afterwards (if the user has elected to do
    ///     so).
    ///   </para>
    /// </summary>
    public IList<TargetProgram> ProductRelatedExes
    {
      get { return _onlineBackupRelatedExes; }
    }

    public Version InstalledVersion
    {
      get
      {
        var testModeVersion = _registry.TestModeSabVersion;
        if (!testModeVersion.Equals(new Version(0, 0, 0, 0)))
          return testModeVersion;

        var fileName = _registry.GetExecutablePathForService(OnlineBackupServiceName);
        if (string.IsNullOrEmpty(fileName) || !_disk.FileExists(fileName))
          return new Version(1,0,0,0);

        return _disk.GetFileVersion(fileName);
      }
    }
  }
}
