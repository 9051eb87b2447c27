/*
 * Carries one available patch as a WCF data contract, and makes a tidied copy of itself with
 * Clone.
 */
using System;
using System.Runtime.Serialization;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch
{
    /// <summary>
    /// The namespace is part of the wire contract; changing it or a member name stops the receiving
    /// side from matching the serialized fields.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Ixdevia.Enterprise.OnlinePatch.UpgradeService")]
    public class NewPatchDetails
    {
        [DataMember]
        public int PatchDetailsId { get; set; }

        [DataMember]
        public string PatchType { get; set; }

        [DataMember]
        public string PatchName { get; set; }

        [DataMember]
        public bool UpgradeAvailable { get; set; }

        [DataMember]
        public Version AvailableVersion { get; set; }

        [DataMember]
        public string CommandlineArgs { get; set; }

        [DataMember]
        public string PackageFileName { get; set; }

        [DataMember]
        public long PackageFileSize { get; set; }

        [DataMember]
        public string FileLocation { get; set; }

        [DataMember]
        public string FileChecksumValue { get; set; }

        [DataMember]
        public string ReleaseNotesLink { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Omitted from the serialized message when it holds the enum's default value, so a
        /// receiver then sees that default.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public PatchStatusCode PatchStatus { get; set; }

        [DataMember]
        public int? SunsetDays { get; set; }

        [DataMember]
        public SupportedProduct Product { get; set; }

        /// <summary>
        /// AvailableVersion is shared, not copied, and System.Version instances are immutable;
        /// SerialNumber is not copied and stays null. FileLocation, PackageFileName and
        /// ReleaseNotesLink turn null into empty and are trimmed, so " a.msi " becomes "a.msi",
        /// while the other strings keep null and surrounding spaces.
        /// </summary>
        public NewPatchDetails Clone()
        {
            return new NewPatchDetails
            {
                AvailableVersion = AvailableVersion,
                CommandlineArgs = CommandlineArgs,
                FileChecksumValue = FileChecksumValue,
                SunsetDays = SunsetDays,
                UpgradeAvailable = UpgradeAvailable,
                PatchName = PatchName,
                PatchDetailsId = PatchDetailsId,
                PatchType = PatchType,
                Product = Product,
                PatchStatus = PatchStatus,
                PackageFileSize = PackageFileSize,
                FileLocation = (FileLocation ?? "").Trim(),
                PackageFileName = (PackageFileName ?? "").Trim(),
                ReleaseNotesLink = (ReleaseNotesLink ?? "").Trim()
            };
        }
    }
}
