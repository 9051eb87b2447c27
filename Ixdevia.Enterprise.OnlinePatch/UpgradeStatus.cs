/*
 * Carries one product's upgrade state, download progress and mode as a data contract. All five
 * members are marked not required, so serialised data that lacks any of them still deserialises.
 */
using System.Runtime.Serialization;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch
{
    [DataContract]
    public class UpgradeStatus
    {
        [DataMember(Name = "Product", IsRequired = false, Order = 0)]
        public SupportedProduct Product { get; set; }

        [DataMember(Name = "Status", IsRequired = false, Order = 1)]
        public UpgraderApplicationStatus Status { get; set; }

        /// <summary>
        /// DownloadedBytes and TotalBytes together give progress; for example, 512 of 2048 bytes is
        /// a quarter done.
        /// </summary>
        [DataMember(Name = "DownloadedBytes", IsRequired = false, Order = 2)]
        public long DownloadedBytes { get; set; }

        [DataMember(Name = "TotalBytes", IsRequired = false, Order = 3)]
        public long TotalBytes { get; set; }


        [DataMember(Name = "Mode", IsRequired = false, Order = 4)]
        public Application.Mode Mode { get; set; }
    }
}
