using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using System;
using System.Collections.Generic;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService.ProductProviders
{
  /// <summary>
  ///   Provides information about POS for the Upgrader.
  /// </summary>
  public class PosProvider : IProductProvider
  {
    /// <summary>
    ///   The list of <see cref="TargetProgram" />s that are relevant to the POS upgrade.
    ///   These are automatically closed and restarted, if necessary, by the upgrader.
    /// </summary>
    private static readonly TargetProgram[] PosRelatedExes =
    {
      new TargetProgram("IxdeviaWatchdogApplication", false) { Action = PostUpgradeAction.AlwaysStart, AccountType = UserAccountType.NormalUser },
      new TargetProgram("CommunicationServer", "Ixdevia Communication Server")
      {
        Action = PostUpgradeAction.AlwaysStartOnServer
      },
      new TargetProgram("OnlineServicesAgent", "Ixdevia Online Services"),
      new TargetProgram("PosUploadService", "Ixdevia Analytics Upload Agent"),
      new TargetProgram("Ixdevia.Enterprise.PaymentServer", "Ixdevia Payment Server"),
      //Provides the UpgradeService installation itself
      new TargetProgram("UpgradeService", "Ixdevia Online Upgrader Service") { Action = PostUpgradeAction.AlwaysStart },

      //POS Processes
      new TargetProgram("Atdecode", true),
      new TargetProgram("Atenqueue", true),
      new TargetProgram("BDEODBCSetup", false),
      new TargetProgram("Backup", true),
      new TargetProgram("DataAgentService", false),
      new TargetProgram("DataSourceAdministrator", false),
      new TargetProgram("HardwareSetup", true),
      new TargetProgram("LicenseServer", true)
      {
        Action = PostUpgradeAction.AlwaysStartOnServer,
        AccountType = UserAccountType.AdminUser,
        ForceAccountType = true
      },
      new TargetProgram("POSOnlineMarketing", true),
      new TargetProgram("PointOfSaleServiceManager", true) {
        AccountType = UserAccountType.AdminUser
      },
      new TargetProgram("Restore", true),
      new TargetProgram("Ixdevia", true) {
        Action = PostUpgradeAction.AlwaysStartExceptAfterRemote,
        AccountType = UserAccountType.AdminUser
      },
      new TargetProgram("IxdeviaServices", true)
    };

    /// <summary>
    /// Entries from the static table are shared by every provider instance; changing Action or
    /// AccountType on one changes it for all.
    /// </summary>
    private readonly IOlpSystemSettings _olpSystemSettings;
    private readonly IOlpRegistry _registry;

    /// <summary>
    ///   Creates a new instance of PosProvider.
    /// </summary>
    /// <param name="olpSystemSettings">The source of information describing the local system.</param>
    /// <param name="registry">The source of information describing the local POS installation.</param>
    /// <exception cref="ArgumentNullException">
    ///   <para>
    ///     <i>olpSystemSettings</i> was <see langword="null"/>.
    ///   </para>
    ///   <para><i>-or-</i></para>
    ///   <para>
    ///     <i>registry</i> was <see langword="null"/>.
    ///   </para>
    /// </exception>
    public PosProvider(IOlpSystemSettings olpSystemSettings, IOlpRegistry registry)
    {
      if (olpSystemSettings == null)
        throw new ArgumentNullException("OlpSystemSettings");
      if (registry == null)
        throw new ArgumentNullException("registry");

      _olpSystemSettings = olpSystemSettings;
      _registry = registry;
    }
    
    /// <summary>
    ///   Gets the product this provider supplies patch information for.
    /// </summary>
    public SupportedProduct ProductType
    {
      get { return SupportedProduct.POS; }
    }

    /// <summary>
    ///   Gets the POS version installed on the local system.
    /// </summary>
    public Version InstalledVersion
    {
      get { return _registry.InstalledPosVersion; }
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

    /// <summary>
    ///   Gets a list of <see cref="TargetProgram"/>s that are associated with this product's upgrade.
    ///   <para>
    ///     These processes will be closed down before the upgrade and restarted afterwards, if the administrator
    ///     has elected to do so.
    ///   </para>
    /// </summary>
    public IList<TargetProgram> ProductRelatedExes
    {
      get { return PosRelatedExes; }
    }

    /// <summary>
    ///   Gets whether the patch for this provider requires POS database locking before it can be installed.
    /// </summary>
    public bool IsDatabaseLockRequired
    {
      // POS is the only provider here that requires the database lock.
      get { return true; }
    }

    public bool AlwaysAutoDownload {
      get { return false; }
    }

    public bool AlwaysAutoInstall {
      get { return false; }
    }

    public bool HasProduct {
      get {
        // Installed only when the path has non-space text; the second check alone would throw on
        // null, so the first must stay.
        var path = _registry.IxdeviaInstallationPath;
        return !string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(path.Trim());
      }
    }
  }
}
