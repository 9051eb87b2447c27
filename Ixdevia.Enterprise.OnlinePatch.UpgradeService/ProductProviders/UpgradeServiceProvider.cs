using System;
using System.Collections.Generic;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService.ProductProviders
{
  /// <summary>
  ///   Provides Upgrader Service self-updating upgrade information for the Upgrader.
  /// </summary>
  public class UpgradeServiceProvider : IProductProvider
  {
    /// <summary>
    /// Includes this service itself, so a self-upgrade stops and then always restarts it.
    /// </summary>
    private static readonly IList<TargetProgram> UpgradeServiceRelatedExes = new List<TargetProgram>
    {
      new TargetProgram("NotifierApplication", true),
      new TargetProgram("IxdeviaWatchdogApplication", false) { Action = PostUpgradeAction.AlwaysStart, AccountType = UserAccountType.NormalUser, ForceAccountType = true },
      new TargetProgram("UpgradeService", "Ixdevia Online Upgrader Service") { Action = PostUpgradeAction.AlwaysStart }
    };

    private readonly IOlpSystemSettings _olpSystemSettings;
    private readonly IOlpRegistry _registry;

    /// <summary>
    ///   Creates a new instance of UpgradeServiceProvider.
    /// </summary>
    /// <param name="olpSystemSettings">The source of information describing the local system.</param>
    /// <param name="registry">
    ///   The source of information describing the local Upgrader Service installation process.
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///   <para>
    ///     <i>olpSystemSettings</i> was <see langword="null"/>.
    ///   </para>
    ///   <para><i>-or-</i></para>
    ///   <para>
    ///     <i>registry</i> was <see langword="null"/>.
    ///   </para>
    /// </exception>
    public UpgradeServiceProvider(IOlpSystemSettings olpSystemSettings, IOlpRegistry registry)
    {
      if (olpSystemSettings == null)
        throw new ArgumentNullException("OlpSystemSettings");
      if (registry == null)
        throw new ArgumentNullException("registry");

      _olpSystemSettings = olpSystemSettings;
      _registry = registry;
    }

    public bool HasProduct {
      get { return true; }
    }

    public bool IsDatabaseLockRequired {
      get { return false; }
    }

    /// <summary>
    ///   Gets the product this provider supplies patch information for.
    /// </summary>
    public SupportedProduct ProductType {
      get { return SupportedProduct.UpgradeService; }
    }

    /// <summary>
    ///   Gets the serial number identifying the local system.
    /// </summary>
    public string SerialNumber {
      get { return _olpSystemSettings.SerialNumber; }
    }

    /// <summary>
    ///   Gets the challenge code identifying the local system.
    /// </summary>
    public string ChallengeCode {
      get { return _olpSystemSettings.ChallengeCode; }
    }


    public bool AlwaysAutoDownload {
      get { return true; }
    }

    public bool AlwaysAutoInstall {
      get { return true; }
    }

    /// <summary>
    ///   Gets a list of <see cref="TargetProgram"/>s that are associated with this product's upgrade.
    ///   <para>
    ///     These processes will be closed down before the upgrade and restarted afterwards (if the user has elected to do
    ///     so).
    ///   </para>
    /// </summary>
    public IList<TargetProgram> ProductRelatedExes {
      get { return UpgradeServiceRelatedExes; }
    }

    public Version InstalledVersion {
      get {
        // check whether test mode version override is set
        var testMode = _registry.TestModeOlpVersion;
        if (!testMode.Equals(new Version(0, 0, 0, 0)))
          return testMode;

        // Reports this running assembly's version, which only changes once the upgraded service
        // restarts.
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
      }
    }
  }
}
