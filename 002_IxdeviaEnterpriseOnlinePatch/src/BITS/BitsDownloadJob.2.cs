using System;
using System.Globalization;
using System.Xml;

namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
    /// <summary>
    /// One download: file path, source URI, checksum, BITS Guid and progress. Its control methods
    /// do nothing but raise SignalReceived, and the downloader listens for that.
    /// </summary>
    public class BitsDownloadJob : IBitsDownloadJob
    {
        public event EventHandler<BitsSignalEventArgs> SignalReceived;

        public DownloadStatus DownloadStatus { get; set; }
        public Guid Guid { get; set; }
        public string DestinationPath { get; private set; }
        public string Base64Checksum { get; private set; }
        public string SourceUri { get; private set; }   
        public int Product { get; set; }
        public long TotalBytes { get; set; }
        public long DownloadedBytes { get; set; }

        public BitsDownloadJob(string destinationPath, string uri, string base64Checksum)
        {
            DestinationPath = destinationPath;
            SourceUri = uri;
            Base64Checksum = base64Checksum;
        }

        /// <summary>
        /// Does nothing if no downloader is listening.
        /// </summary>
        public void Pause()
        {
            var signal = SignalReceived;
            if (signal != null)
            {
                signal(this, new BitsSignalEventArgs(InputSignal.Pause));
            }
        }

        public void Resume()
        {
            var signal = SignalReceived;
            if (signal != null)
            {
                signal(this, new BitsSignalEventArgs(InputSignal.Resume));
            }
        }

        public void Cancel()
        {
            var signal = SignalReceived;
            if (signal != null)
            {
                signal(this, new BitsSignalEventArgs(InputSignal.Cancel));
            }
        }

        public void Dispose()
        {
            var signal = SignalReceived;
            if (signal != null)
            {
                signal(this, new BitsSignalEventArgs(InputSignal.Dispose));
            }
        }

        /// <summary>
        /// The checksum is not saved. Jobs loaded from disk therefore have an empty Base64Checksum.
        /// </summary>
        internal void SerializeToXmlElement(XmlElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            var doc = element.OwnerDocument;

            element.AppendChildWithValue(doc.CreateElement("DestinationPath"), DestinationPath);
            element.AppendChildWithValue(doc.CreateElement("Uri"), SourceUri);
            // The product is stored as RegistryId. Load reads it back under the same name.
            element.AppendChildWithValue(doc.CreateElement("RegistryId"), Product.ToString(CultureInfo.InvariantCulture));
            element.AppendChildWithValue(doc.CreateElement("Guid"), Guid.ToString());
            element.AppendChildWithValue(doc.CreateElement("DownloadedBytes"), DownloadedBytes.ToString());
            element.AppendChildWithValue(doc.CreateElement("TotalBytes"), TotalBytes.ToString());
        }

        internal static BitsDownloadJob FromXmlElement(XmlElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            var destinationPath = element.SelectChildValue("DestinationPath");
            var uri = element.SelectChildValue("Uri");
            // RegistryId defaults to "0" when missing. The other fields have no default, so a
            // missing or bad value makes int or long parsing, or the Guid constructor, throw.
            var registryId = int.Parse(element.SelectChildValue("RegistryId", "0"), CultureInfo.InvariantCulture);
            var bitsId = new Guid(element.SelectChildValue("Guid"));
            var totalBytes = long.Parse(element.SelectChildValue("TotalBytes"), CultureInfo.InvariantCulture);
            var downloadedBytes = long.Parse(element.SelectChildValue("DownloadedBytes"), CultureInfo.InvariantCulture);

            var returnElement = new BitsDownloadJob(destinationPath, uri, string.Empty) { Guid = bitsId, Product = registryId, TotalBytes = totalBytes, DownloadedBytes = downloadedBytes };

            return returnElement;
        }
    }
}
