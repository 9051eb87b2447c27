using System;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
  /// <summary>
  ///   Defines an executable to be considered when the Online Upgrade agent is performing upgrades for products.
  /// </summary>
  public class TargetProgram
  {
    /// <summary>
    ///   For programs that run in the user context and aren't Windows Services.
    /// </summary>
    /// <param name="exeName">The name of the executable, minus the '.exe' extension.</param>
    /// <param name="isUserInteractive">
    ///   <para>
    ///     <c>true</c> if the process requires the Upgrader helper service to restart it after the upgrade - <i>running in
    ///     a Session 0 Windows Service cannot create processes that will be shown in any user sessions</i>.
    ///   </para><para>
    ///     This typically includes processes that display a window (and cannot run headless) and want to be restarted after
    ///     an upgrade.
    ///   </para><para>
    ///     Unless you are <i>absolutely</i> sure that the process will automatically be restarted by the user or by some
    ///     other process, <b>then the process should be marked as interactive</b> (pass <c>true</c> to this argument)
    ///     because it will also cause Ixdevia Watchdog to start the process if it is accidentally closed or crashes during
    ///     the upgrade.
    ///   </para><para>
    ///     The Upgrader helper service is the process that is responsible for killing and restarting user-level processes.
    ///     Because of this, the targeted process is considered to be only a partial target of the upgrade. The helper
    ///     service is responsible for performing the actual actions on the program - and the disposition of that behaviour
    ///     requires the helper to have up-to-date records of which programs have been replaced.
    ///   </para>
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///   <para>
    ///     <i>exeName</i> was null or the empty string.
    ///   </para>
    /// </exception>
    public TargetProgram(string exeName, bool isUserInteractive)
    {
      // Stored before the name check, so a throw for an empty name leaves no partly-built object
      // anyway; order here has no effect on callers.
      IsUserInteractive = isUserInteractive;

      // Only null and "" are rejected; a name of spaces passes and becomes "" after Trim.
      if (String.IsNullOrEmpty(exeName))
        throw new ArgumentNullException("exeName");

      ExeName = exeName.Trim();

      // Interactive programs default to restarting only if they were running before the upgrade;
      // provider tables override this per entry.
      Action = PostUpgradeAction.StartIfRunningBeforeUpgrade;
    }


    /// <summary>
    ///   For programs that are associated with a Windows Service.
    /// </summary>
    /// <param name="exeName">The name of the executable, minus the '.exe' extension.</param>
    /// <param name="serviceName">The name of a windows service associated with this upgrade program.</param>
    /// <exception cref="ArgumentNullException">
    ///   <para>
    ///     <i>exeName</i> was null or the empty string.
    ///   </para>
    /// </exception>
    public TargetProgram(string exeName, string serviceName)
    {
      // Same rule as the interactive constructor: null or "" throws, whitespace-only becomes "".
      if (String.IsNullOrEmpty(exeName))
        throw new ArgumentNullException("exeName");

      ExeName      = exeName.Trim();
      // Not validated; a null service name leaves ServiceName null, which reads as a user-context
      // program.
      ServiceName  = serviceName;
      // IsUserInteractive stays false for service-backed programs, so the helper does not restart
      // them.
      Action      = PostUpgradeAction.StartIfRunningBeforeUpgrade;
    }


    /// <summary>
    ///   Gets the name of the program's executable, not including the <i>.exe</i> extension.
    /// </summary>
    public string ExeName { get; private set; }


    /// <summary>
    ///   Gets the name of the Windows service for this executable, or <see langword="null" /> if this program runs in the
    ///   user context.
    /// </summary>
    public string ServiceName { get; private set; }


    /// <summary>
    ///   Gets whether this process requires the Upgrader helper service to restart it after the upgrade.
    /// </summary>
    /// <seealso cref="TargetProgram(string, bool)" />
    public bool IsUserInteractive { get; private set; }


    /// <summary>
    ///   Indicates what the upgrade agent should do after the upgrade completes.
    /// </summary>
    public PostUpgradeAction Action { get; set; }

    /// <summary>
    /// Indicate whether launching this process should use a non elevated context or not.
    /// </summary>
    public UserAccountType AccountType { get; set; }

    /// <summary>
    /// Indicates whether to override the current default behaviour of starting processes
    /// </summary>
    public bool ForceAccountType { get; set; }
  }
}
