/*
 * Builds tray popups for notifier events and hands them to a NotificationQueue for display. Show
 * maps a message code and product to text, timeout and click handlers. It reads versions from the
 * registry and release details from the notifier state's config, and for some codes pushes the
 * next download or install time back two hours. A popup whose message ends up empty is dropped.
 * ShowUpgradeInitiated queues a countdown popup, for POS only, that rewrites its own text on each
 * timeout. ShowUpgradeProgress and ShowRemoteUpgrade each keep at most one live popup in a field,
 * close the previous one before queueing a replacement, and have Close methods that clear that
 * field.
 */
using System;
using System.Diagnostics;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    public class NotificationManager
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("NotifierApplication.NotificationMgr", "NMgr");
        private readonly INotifierState _notification;
        private readonly IOlpRegistry _registry;
        private readonly NotificationQueue _queue;
        /// <summary>
        /// The current install-progress popup; it is replaced on each handled progress update and
        /// cleared by CloseProgressNotification.
        /// </summary>
        private Popup _upgradeStatusPopup;
        /// <summary>
        /// Non-null exactly while a remote-upgrade popup is tracked; IsShowingRemoteUpgrade reports
        /// this.
        /// </summary>
        private Popup _remoteUpgradePopup;

        public NotificationManager(INotifierState notification, IOlpRegistry registry)
        {
            if (notification == null)
            {
                throw new ArgumentNullException("notification");
            }

            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            _notification = notification;
            _registry = registry;
            _queue = new NotificationQueue();
        }

        public void Show(NotificationMessageCode messageCode, SupportedProduct product)
        {
            Log.Debug("Showing message {0}", messageCode);

            var popup = new Popup();
            switch (messageCode)
            {
                case NotificationMessageCode.Welcome:
                    popup.Message = Strings.Get("WelcomeMessage");
                    popup.TimeoutMs = 2000;
                    // Clicking the welcome text opens the main form only in server mode; in any
                    // other mode the click does nothing and the popup stays.
                    popup.OnTextClicked =
                        () =>
                        {
                            if (_notification.ServerMode != Mode.Server)
                            {
                                return PopupAction.Nothing;
                            }

                            _notification.ShowMainForm();
                            return PopupAction.CloseImmediately;
                        };
                    break;

                case NotificationMessageCode.UpgradeInProgress:
                    popup.Message = Strings.Get("UpgradeInProgress");
                    popup.TimeoutMs = 4000;
                    break;

                case NotificationMessageCode.InstallComplete:
                    switch (product)
                    {
                        // OnlineBackup leaves Message unset, so no popup is queued for its
                        // install.
                        case SupportedProduct.OnlineBackup:
                            break;

                        case SupportedProduct.POS:
                            popup.Message = Strings.Get("NotificationInstalled", _registry.InstalledPosVersion);
                            break;

                        case SupportedProduct.UpgradeService:
                            popup.Message = Strings.Get("NotificationInstalled", _registry.InstalledUpgradeServiceVersion);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("product");
                    }
                    break;

                case NotificationMessageCode.DownloadAvailable:
                    popup.Message = Strings.Get("NotificationUpdate", _notification.ReadOnlyConfig[product].Available.ProductVersion);
                    popup.OnTextClicked = () =>
                    {
                        _notification.ShowNewUpdateForm(false);

                        return PopupAction.CloseImmediately;
                    };

                    var releaseNotes = _notification.ReadOnlyConfig[product].Available.ReleaseNotes;
                    // The release-notes link is added only when the text parses as an http or
                    // https URL and the notifier runs in server mode; the handler opens the value
                    // captured here.
                    if (IsValidUrl(releaseNotes) && _notification.ServerMode == Mode.Server)
                    {
                        popup.LinkText = Strings.Get("ReleaseNotes");
                        popup.OnLinkClicked = () =>
                        {
                            Process.Start(releaseNotes);

                            return PopupAction.Nothing;
                        };
                    }

                    // Defers the next download by 120 minutes from local time, written through the
                    // writable Config: shown at 09:00, the next start becomes 11:00.
                    _notification.Config.NextDownloadStartTime = DateTime.Now.AddMinutes(120);
                    break;

                case NotificationMessageCode.InstallAvailable:
                    // The text depends on the downloaded patch's status; see
                    // GetInstallAvailableMessage.
                    popup.Message = GetInstallAvailableMessage(product, _notification.ReadOnlyConfig[product].Downloaded.PatchStatus);

                    popup.OnTextClicked = () =>
                    {
                        _notification.ShowNewUpdateForm(true);

                        return PopupAction.CloseImmediately;
                    };

                    var downloadedReleaseNotes = _notification.ReadOnlyConfig[product].Downloaded.ReleaseNotes;
                    if (IsValidUrl(downloadedReleaseNotes) && _notification.ServerMode == Mode.Server)
                    {
                        popup.LinkText = Strings.Get("ReleaseNotes");
                        popup.OnLinkClicked = () =>
                        {
                            Process.Start(downloadedReleaseNotes);
                            return PopupAction.Nothing;
                        };
                    }

                    // With auto-install off, the next install prompt is deferred by two hours;
                    // with it on, the scheduled time is left as it is.
                    if (!_notification.ReadOnlyConfig.AutoInstall)
                    {
                        _notification.Config.NextInstallStartTime = DateTime.Now.AddMinutes(120);
                    }

                    break;

                default:
                    Log.Warn("Unexpected notification code: {0}", messageCode);
                    break;
            }

            // Codes that set no message, such as unexpected codes or the OnlineBackup install,
            // never reach the queue.
            if (!string.IsNullOrEmpty(popup.Message))
            {
                _queue.Enqueue(popup);
            }
        }

        /// <summary>
        /// Chooses the install-available text. High patches get their own text. Mandatory patches
        /// with a sunset time get a "today", "tomorrow" or days-left text. All other cases,
        /// including mandatory without a sunset time, use the plain downloaded text.
        /// </summary>
        private string GetInstallAvailableMessage(SupportedProduct product, PatchStatusCode patchStatus)
        {
            var productName = Strings.ProductName(product);
            switch (patchStatus)
            {
                case PatchStatusCode.High:
                    return Strings.Get("NotificationDownloadedForHigh",
                        _notification.ReadOnlyConfig[product].Downloaded.ProductVersion,
                        productName);
                case PatchStatusCode.Mandatory:
                    var automaticGoLiveTime = _notification.ReadOnlyConfig[product].Downloaded.SunsetDateTime;
                    if (!automaticGoLiveTime.HasValue)
                    {
                        return Strings.Get("NotificationDownloaded", _notification.ReadOnlyConfig[product].Downloaded.ProductVersion, productName);
                    }

                    var timeTillMandatoryInstallation = automaticGoLiveTime.Value - DateTime.Now;
                    // The cast truncates toward zero. 30 hours left gives 1 ("tomorrow"), and 20
                    // hours gives 0 ("today"). A sunset less than a day in the past also gives 0.
                    // More than a day past gives a negative count, which goes to the default text.
                    var remainingDays = (int)timeTillMandatoryInstallation.TotalDays;
                    var productVersion = _notification.ReadOnlyConfig[product].Downloaded.ProductVersion;
                    switch (remainingDays)
                    {
                        case 0:
                            return Strings.Get("NotificationDownloadedForMandatoryToday",
                                productVersion, productName, automaticGoLiveTime.Value.ToShortTimeString());
                        case 1:
                            return Strings.Get("NotificationDownloadedForMandatoryTomorrow",
                                productVersion, productName, automaticGoLiveTime.Value.ToShortTimeString());
                        default:
                            return Strings.Get("NotificationDownloadedForMandatory",
                                productVersion, productName, remainingDays);
                    }

                default:
                    return Strings.Get("NotificationDownloaded", _notification.ReadOnlyConfig[product].Downloaded.ProductVersion, productName);
            }
        }

        /// <summary>
        /// The popup is built first, but for any product other than POS the method returns without
        /// queueing anything.
        /// </summary>
        public void ShowUpgradeInitiated(SupportedProduct product, DateTime kickoffUtcTime)
        {
            Log.Debug("Showing upgrade initiated for {0} at {1}", product, kickoffUtcTime);
            var popup = new Popup
            {
                Message = Strings.Get("StartingUpgrade"),
                TimeoutMs = 2000
            };

            if (product != SupportedProduct.POS)
            {
                return;
            }

            var shownUtcTime = DateTime.UtcNow;
            // Mouse movement must not restart the timeout, so the countdown keeps ticking.
            popup.ResetTimeoutOnMouse = false;
            // For the first 8 seconds after creation the handler keeps the initial text. After
            // that it recomputes the seconds left until kickoff and closes the popup once that
            // reaches zero. Otherwise it rewrites the text and returns TextUpdated.
            popup.OnTimeout = () =>
            {
                var elapsed = (DateTime.UtcNow - shownUtcTime).TotalSeconds;
                if (elapsed < 8)
                {
                    return PopupAction.Nothing;
                }

                var productName = Strings.ProductName(SupportedProduct.POS);
                var diff = (int)(kickoffUtcTime - DateTime.UtcNow).TotalSeconds;
                // round to 10s
                diff += 5;
                // Example: 67 s becomes 72 and then 70; 64 becomes 69 and then 60. A past kickoff
                // such as -20 becomes -15 and then -10, which closes the popup below.
                diff -= diff % 10;

                if (diff <= 0)
                {
                    return PopupAction.StartClosing;
                }

                // Exactly 60 s uses the last-minute text. Under 60 s uses seconds only. Above that
                // the value is split: 130 s reads 2 min 10 s, and 120 s reads minutes only.
                if (diff == 60)
                {
                    popup.Message = Strings.Get("UpgradeMessageForLastMinute", 1, productName);
                }
                else if (diff < 60)
                {
                    popup.Message = Strings.Get("UpgradeMessageInSecondsOnly", diff, productName);
                }
                else
                {
                    var minute = diff / 60;
                    var second = diff % 60;
                    popup.Message = second == 0
                        ? Strings.Get("UpgradeMessageInMinutesOnly", minute, productName)
                        : Strings.Get("UpgradeAboutToStart", minute, second, productName);
                }

                return PopupAction.TextUpdated;
            };

            _queue.Enqueue(popup);
        }

        /// <summary>
        /// Returns the status text shown, or null when the step is not handled. Install steps are
        /// prefixed with a "currently installing product version" line; failure and installed texts
        /// are not.
        /// </summary>
        public string ShowUpgradeProgress(InstallProgressStatus progress, SupportedProduct product, Version targetVersion)
        {
            var text = Strings.Get("CurrentlyInstalling", Strings.ProductName(product), targetVersion) + Environment.NewLine;
            string status;
            var error = false;

            switch (progress)
            {
                case InstallProgressStatus.UpgradeInitialising:
                    status = text + Strings.Get("UpgradeInitialising");
                    break;

                case InstallProgressStatus.RemovePrevious:
                    status = text + Strings.Get("RemovePrevious");
                    break;

                case InstallProgressStatus.UpgradeApplication:
                    status = text + Strings.Get("UpgradeApplication");
                    break;

                case InstallProgressStatus.UpgradeDatabase:
                    status = text + Strings.Get("UpgradeDatabase");
                    break;

                case InstallProgressStatus.RegisterComponent:
                    status = text + Strings.Get("RegisterComponent");
                    break;

                case InstallProgressStatus.StartServices:
                    status = text + Strings.Get("StartServices");
                    break;

                case InstallProgressStatus.FinalizeUpgrade:
                    status = text + Strings.Get("FinalizeUpgrade");
                    break;
                case InstallProgressStatus.PreparingToInstallSql:
                    status = text + Strings.Get("PreparingToInstallSql");
                    break;
                case InstallProgressStatus.RemoveOldSqlInstance:
                    status = text + Strings.Get("RemoveOldSqlInstance");
                    break;
                case InstallProgressStatus.InstallNewSqlInstance:
                    status = text + Strings.Get("InstallNewSqlInstance");
                    break;
                case InstallProgressStatus.PendingRestarts:
                    status = text + Strings.Get("PendingRestarts");
                    break;
                case InstallProgressStatus.FailedMinimumCheck:
                    status = text + Strings.Get("FailedMinimumCheck");
                    break;
                case InstallProgressStatus.UpgradeFailed:
                    status = Strings.Get("UpgradeFailed");
                    error = true;
                    break;
                case InstallProgressStatus.Normal:
                    // A Normal report defers to the registry's upgrade status: in progress shows
                    // the application step, normal shows the installed version, and failed shows
                    // the failure text.
                    switch (_registry.UpgradeStatus)
                    {
                        case UpgraderApplicationStatus.UpgradeInProgress:
                            status = text + Strings.Get("UpgradeApplication");
                            break;
                        case UpgraderApplicationStatus.Normal:
                            // OnlineBackup has no installed version in the registry, so it shows a
                            // default Version.
                            Version v = new Version();
                            switch (product)
                            {
                                case SupportedProduct.POS:
                                    v = _registry.InstalledPosVersion;
                                    break;
                                case SupportedProduct.UpgradeService:
                                    v = _registry.InstalledUpgradeServiceVersion;
                                    break;
                                case SupportedProduct.OnlineBackup:
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException("product");
                            }
                            status = Strings.Get("NotificationInstalled", v);
                            // Here the flag gives the installed message the same 10 s,
                            // mouse-resettable timeout as failures.
                            error = true;
                            break;
                        case UpgraderApplicationStatus.UpgradeFailed:
                            status = Strings.Get("UpgradeFailed");
                            error = true;
                            break;
                        default:
                            status = null;
                            break;
                    }
                    break;
                default:
                    status = null;
                    break;
            }

            // An unhandled step leaves any existing progress popup open.
            if (status == null)
            {
                Log.Warn("Ignoring status notification {0}", progress);
                return null;
            }

            if (_upgradeStatusPopup != null)
            {
                Log.Debug("Closing old status notification {0}", _upgradeStatusPopup.Id);
                _upgradeStatusPopup.Close();
            }

            // Non-error popups get an int.MaxValue ms timeout without mouse reset, so they stay
            // until replaced or closed. Error popups time out after 10 s, and the mouse resets
            // that timer.
            _upgradeStatusPopup = new Popup
            {
                Message = status,
                TimeoutMs = error ? 10000 : int.MaxValue,
                ResetTimeoutOnMouse = error
            };

            _queue.Enqueue(_upgradeStatusPopup);

            return status;
        }

        private static bool IsValidUrl(string uriString)
        {
            if (string.IsNullOrEmpty(uriString))
            {
                return false;
            }
            
            if (uriString.StartsWith("www"))
            {
                uriString = "http://" + uriString;
            }

            Uri uriResult;
            return Uri.TryCreate(
                uriString,
                UriKind.Absolute,
                out uriResult) &&
                (uriResult.Scheme == Uri.UriSchemeHttp ||
                 uriResult.Scheme == Uri.UriSchemeHttps);
        }

        public bool IsShowingRemoteUpgrade
        {
            get { return _remoteUpgradePopup != null; }
        }

        /// <summary>
        /// Closes any tracked remote-upgrade popup first so only one is kept. The product is only
        /// logged; the text is the same for every product.
        /// </summary>
        public void ShowRemoteUpgrade(SupportedProduct product)
        {
            CloseRemoteUpgrade();

            Log.Debug("Showing remote upgrade for {0}", product);
            _remoteUpgradePopup = new Popup
            {
                Message = Strings.Get("UpgradeInProgressOnDBMS"),
                TimeoutMs = int.MaxValue,
                ResetTimeoutOnMouse = false
            };
            _queue.Enqueue(_remoteUpgradePopup);
        }

        /// <summary>
        /// Clearing the field after Close makes IsShowingRemoteUpgrade false and turns repeat calls
        /// into no-ops.
        /// </summary>
        public void CloseRemoteUpgrade()
        {
            if (_remoteUpgradePopup == null)
            {
                return;
            }

            Log.Debug("Closing remote upgrade popup {0}", _remoteUpgradePopup.Id);
            _remoteUpgradePopup.Close();
            _remoteUpgradePopup = null;
        }

        /// <summary>
        /// Also clearing the field makes repeat calls no-ops; the next progress update then opens a
        /// fresh popup without closing anything.
        /// </summary>
        public void CloseProgressNotification()
        {
            if (_upgradeStatusPopup == null)
            {
                return;
            }

            Log.Debug("Closing upgrade status popup {0}", _upgradeStatusPopup.Id);
            _upgradeStatusPopup.Close();
            _upgradeStatusPopup = null;
        }
    }
}
