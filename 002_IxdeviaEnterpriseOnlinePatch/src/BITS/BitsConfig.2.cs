using System;
using System.Collections.Generic;
using System.Xml;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;

namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
    public static class BitsConfig
    {
        public static List<BitsDownloadJob> Load(IFileSystem disk, string configPath)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            var jobs = new List<BitsDownloadJob>();

            // A missing file means no saved jobs, not an error.
            if (!disk.FileExists(configPath))
            {
                return jobs;
            }

            using (var stream = disk.OpenFileStreamForRead(configPath))
            {
                // With XmlResolver set to null, no DTD or other outside resource is loaded while
                // parsing.
                var xmlDoc = new XmlDocument { XmlResolver = null };
                xmlDoc.Load(stream);

                foreach (XmlElement element in xmlDoc.SelectNodes("/Jobs/Job"))
                {
                    jobs.Add(BitsDownloadJob.FromXmlElement(element));
                }
            }

            return jobs;
        }

        public static void Save(IFileSystem disk, string configPath, IEnumerable<BitsDownloadJob> jobs)
        {
            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }

            if (string.IsNullOrEmpty(configPath))
            {
                throw new ArgumentException("Config path cannot be null or empty.", "configPath");
            }

            if (jobs == null)
            {
                throw new ArgumentNullException("jobs");
            }

            var xmlDoc = new XmlDocument();
            var parent = xmlDoc.CreateElement("Jobs");
            xmlDoc.AppendChild(parent);

            foreach (var job in jobs)
            {
                var element = xmlDoc.CreateElement("Job");

                job.SerializeToXmlElement(element);

                parent.AppendChild(element);
            }

            // The file is written in place, with no temp file. A crash during the write can leave
            // it half written.
            using (var stream = disk.OpenFileStreamForReadWrite(configPath))
            {
                xmlDoc.Save(stream);
            }
        }
    }
}
