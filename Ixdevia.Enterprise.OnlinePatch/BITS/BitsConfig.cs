/*
 * Saves and restores the list of BITS download jobs as an XML file with a Files root and one File
 * element per job. BitsConfigJob is the serialized form of a job: ToConfig flattens a
 * BitsDownloadJob into strings and ToJob rebuilds one. Load and Save share a static lock, so
 * within one process a read never overlaps a rewrite of the file. Parse turns any read or format
 * error into an empty list after logging it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
    public class BitsConfigJob
    {
        [XmlElement("JobId")]
        public Guid JobId { get; set; }

        [XmlElement("Name")]
        public string Name { get; set; }

        [XmlElement("Checksum")]
        public string Checksum { get; set; }

        [XmlElement("Status")]
        public string Status { get; set; }

        [XmlElement("ServerPath")]
        public string ServerPath { get; set; }

        [XmlElement("ProductId")]
        public string Product { get; set; }

        /// <summary>
        /// TryParse leaves 0 when the text is missing or not a number, so a bad Product or Status
        /// becomes 0 rather than an error.
        /// </summary>
        internal BitsDownloadJob ToJob()
        {
            var productId = 0;
            int.TryParse(Product, out productId);

            var downloadStatusValue = 0;
            int.TryParse(Status, out downloadStatusValue);

            // Entries without a usable Name give null, and Parse drops them.
            if (Name == null || Name.Trim().Length == 0)
                return null;

            return new BitsDownloadJob(Name, ServerPath, Checksum)
            {
                Guid = JobId,
                DownloadStatus = (DownloadStatus)downloadStatusValue,
                Product = productId
            };
        }

        /// <summary>
        /// Name holds the job's local destination and ServerPath its source Uri; numbers are
        /// written in invariant culture so they read back through the int parsing in ToJob.
        /// </summary>
        internal static BitsConfigJob ToConfig(BitsDownloadJob job)
        {
            return new BitsConfigJob
            {
                Checksum = job.Base64Checksum,
                JobId = job.Guid,
                Name = job.DestinationPath,
                ServerPath = job.Uri,
                Status = ((int)job.DownloadStatus).ToString(CultureInfo.InvariantCulture),
                Product = job.Product.ToString(CultureInfo.InvariantCulture)
            };
        }
    }
    
    [XmlRoot("Files")]
    public class BitsConfig
    {
        private static readonly ITracer Log = Logger.BuildTracer("SC-BITS-BitsConfig", "BitsConfig");
        /// <summary>
        /// Static, so it serializes Load and Save across all instances, but only within this
        /// process.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Without a wrapper element, each job appears as a File child directly under the Files
        /// root.
        /// </summary>
        [XmlElement("File")]
        public List<BitsConfigJob> Files { get; set; }
        
        public BitsConfig()
        {
            Files = new List<BitsConfigJob>();
        }
        
        internal static IList<BitsDownloadJob> Load(IFileSystem disk, string path)
        {
            if (disk == null)
                throw new ArgumentNullException("disk");
            if (path == null)
                throw new ArgumentNullException("path");

            lock (SyncRoot)
            {
                // A missing file means no saved jobs yet, so an empty list is returned instead of
                // an error.
                if (!disk.FileExists(path))
                    return new List<BitsDownloadJob>();

                using (var stream = disk.FileOpenRead(path))
                    return Parse(stream);
            }
        }

        /// <summary>
        /// Malformed XML and stream errors are logged and give an empty list, so a damaged file
        /// looks the same as one with no jobs.
        /// </summary>
        internal static IList<BitsDownloadJob> Parse(Stream stream)
        {
            try
            {
                // A null XmlResolver stops the reader from loading external DTDs or entities that
                // the file refers to.
                using (XmlReader reader = new XmlTextReader(stream) { XmlResolver = null })
                {
					var bitsSerializer = new XmlSerializer(typeof(BitsConfig));
                    var config = (BitsConfig)bitsSerializer.Deserialize(reader);

					return config.Files
						.Select(file => file.ToJob())
						.Where(x => x != null)
						.ToList();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error loading BITS config: {0}", ex);
                return new List<BitsDownloadJob>();
            }
        }

        internal static void Save(IFileSystem disk, string path, IList<BitsDownloadJob> jobs)
        {
            if (disk == null)
                throw new ArgumentNullException("disk");

            lock (SyncRoot)
            {
                var config = new BitsConfig();

                foreach (var job in jobs)
                    config.Files.Add(BitsConfigJob.ToConfig(job));

                // FileMode.Create truncates the file, so the new job list replaces the old one
                // completely.
                using (var stream = disk.FileOpen(path, FileMode.Create))
                using (var writer = new StreamWriter(stream))
                    config.Serialize(writer);
            }
        }
        
        private void Serialize(TextWriter tw)
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer from adding
            // xmlns:xsi and xmlns:xsd attributes to the root.
            ns.Add("", "");
			var bitsSerializer = new XmlSerializer(typeof(BitsConfig));

            bitsSerializer.Serialize(tw, this, ns);
        }
    }
}
