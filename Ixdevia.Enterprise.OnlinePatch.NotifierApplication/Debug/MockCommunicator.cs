/*
 * Stands in for the service connection while debugging. Each operation either answers from a
 * shared INotifierState or asks the developer through a message box and turns the button pressed
 * into its return value. GetStatus builds its status from that shared state. When the state's
 * Config is a MockConfig, GetStatus also stamps the last-check time from the injected clock, while
 * TryCheckForUpdatesFromIxdevia writes that timestamp on any config. Mode and BreakDownload are
 * set by the debugging host to steer channel registration and status polling.
 */
using System;
using System.Windows.Forms;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.BITS;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    // Implementation of IServiceCommunicator that displays message-boxes to allow
    // the application to respond to responses as true or false.
    internal class MockCommunicator : IServiceCommunicator
    {
        private readonly INotifierState _mockState;
        private readonly IClock _clock;

        /// <summary>
        /// Both dependencies are required; a null for either throws ArgumentNullException naming
        /// that parameter before any field is assigned.
        /// </summary>
        public MockCommunicator(INotifierState mockState, IClock clock)
        {
            if (mockState == null)
            {
                throw new ArgumentNullException("mockState");
            }

            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }

            _mockState = mockState;
            _clock = clock;
        }

        #region Mocked state

        public Mode Mode { get; set; }

        /// <summary>
        /// When true, GetStatus returns null instead of a status object, so polling callers get no
        /// status at all.
        /// </summary>
        public bool BreakDownload { get; set; }

        #endregion Mocked state

        public void Reconnect()
        {
            // No-op
        }

        /// <summary>
        /// Reads the shared state afresh on every call, so changes made to it between polls appear
        /// in the next returned status.
        /// </summary>
        public UpgradeStatus GetStatus()
        {
            if (BreakDownload)
            {
                return null;
            }

            // Simulate successful checking for updates
            var config = _mockState.Config as MockConfig;
            // The as-cast yields null for any other config type, and then the timestamp is simply
            // left alone instead of throwing.
            if (config != null)
            {
                config.LastUpdateCheckTimestamp = _clock.LocalNow;
            }

            return new UpgradeStatus { DownloadedBytes = _mockState.DownloadedBytes, TotalBytes = _mockState.TotalBytes, Status = _mockState.ApplicationStatus, Product = _mockState.ProductToUpgrade };
        }

        public int CheckForDownClientTerminals()
        {
            var result = MessageBox.Show("CheckForDownClientTerminals - Yes = 1 down, No = 0 down", "MockComms", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Yes maps to one down terminal; any other answer, including closing the box, maps to
            // zero.
            return result == DialogResult.Yes ? 1 : 0;
        }

        /// <summary>
        /// Hands back whatever Mode the debugging host last set, which is the enum's zero value
        /// until something assigns it.
        /// </summary>
        public Mode RegisterNotifierCallbackChannel()
        {
            return Mode;
        }

        public bool TryCheckForUpdatesFromIxdevia()
        {
            var result = MessageBox.Show("TryCheckForUpdatesFromIxdevia - Yes = succeed, set date. No = succeed, clear date. Cancel = fail", "MockComms", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Closing the dialog returns Cancel, so it lands in the default branch and counts as a
            // failed check with the timestamp unchanged.
            switch (result)
            {
                case DialogResult.Yes:
                    // Simulate successfully checking for updates
                    _mockState.Config.LastUpdateCheckTimestamp = _clock.LocalNow;
                    return true;

                case DialogResult.No:
                    // Simulate successfully checking for updates
                    _mockState.Config.LastUpdateCheckTimestamp = null;
                    return true;

                default:
                    // Simulate failing to check for updates
                    return false;
            }
        }

        public bool TryDownloadUpdates(InputSignal inputSignal, SupportedProduct product)
        {
            var result = MessageBox.Show("TryDownloadUpdates - Yes = succeed, No = fail", "MockComms", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return result == DialogResult.Yes;
        }

        public bool TryInstallUpdates(SupportedProduct product)
        {
            var result = MessageBox.Show("TryInstallUpdates - Yes = succeed, No = fail", "MockComms", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return result == DialogResult.Yes;
        }

        /// <summary>
        /// Only the dialog decides the result; no timer is started here.
        /// </summary>
        public bool TryStartReportUpgradeStatusTimer()
        {
            var result = MessageBox.Show("TryReportUpgradeStatus - Yes = succeed, No = fail", "MockComms", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return result == DialogResult.Yes;
        }

        /// <summary>
        /// Always returns null, and SetConfigurationValue discards its input, so every
        /// configuration lookup comes back empty.
        /// </summary>
        public string GetConfigurationValue(SupportedProduct product, UpgradePackageVersionType? versionType, string keyName)
        {
            return null;
        }

        public void SetConfigurationValue(SupportedProduct product, UpgradePackageVersionType? versionType, string keyName, string value)
        {

        }
    }
}
