/*
 * Describes one download and passes control requests on without doing any transfer itself. Pause,
 * Resume, Cancel and Dispose each raise SignalReceived with the matching InputSignal, so only a
 * subscriber acts on them. Setting DownloadStatus raises StatusChanged, and IsComplete reads that
 * status.
 */
using System;

namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
    public sealed class BitsDownloadJob : IBitsDownloadJob, IDisposable
    {
        private DownloadStatus _downloadStatus;
        public event EventHandler<EventArgs> StatusChanged;
        public event EventHandler<BitsSignalEventArgs> SignalReceived;
        public bool Disposed { get; private set; }

        /// <summary>
        /// Empty strings are rejected just like null, and both throw ArgumentNullException.
        /// </summary>
        public BitsDownloadJob(string destinationPath, string uri, string base64Checksum)
        {
            if (string.IsNullOrEmpty(destinationPath))
            {
                throw new ArgumentNullException("destinationPath");
            }
            if (string.IsNullOrEmpty(uri))
            {
                throw new ArgumentNullException("uri");
            }
            if (string.IsNullOrEmpty(base64Checksum))
            {
                throw new ArgumentNullException("base64Checksum");
            }

            Uri = uri;
            DestinationPath = destinationPath;
            Base64Checksum = base64Checksum;
        }

        public DownloadStatus DownloadStatus
        {
            get
            {
                return _downloadStatus;
            }
            set
            {
                _downloadStatus = value;
                // The handler is copied to a local first, so an unsubscribe between the null check
                // and the call can't cause a null call. The event fires on every set, even when
                // the value is unchanged.
                var handler = StatusChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        public bool IsComplete
        {
            get
            {
                // Cancelled, Downloaded and Error count as finished; any other status means the
                // job is still open.
                return DownloadStatus == DownloadStatus.Cancelled || DownloadStatus == DownloadStatus.Downloaded || DownloadStatus == DownloadStatus.Error;
            }
        }

        public Guid Guid { get; set; }
        public string Uri { get; private set; }
        public string DestinationPath { get; private set; }
        public string Base64Checksum { get; private set; }
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
        public int Product { get; set; }

        public void Pause()
        {
            Signal(InputSignal.Pause);
        }

        public void Resume()
        {
            Signal(InputSignal.Resume);
        }

        public void Cancel()
        {
            Signal(InputSignal.Cancel);
        }

        private void Signal(InputSignal signal)
        {
            // With no subscriber the signal is dropped and nothing happens.
            var handler = SignalReceived;
            if (handler != null)
            {
                handler(this, new BitsSignalEventArgs(signal));
            }
        }

        public void Dispose()
        {
            // Only the first Dispose call sends the Dispose signal; later calls return at once.
            if (Disposed)
            {
                return;
            }
            Disposed = true;
            Signal(InputSignal.Dispose);
        }
    }
}
