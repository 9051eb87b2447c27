/*
 * Splits package details into a read-only view and a read-write interface. The read-write
 * interface redeclares each property with new to add a setter, then adds CopyFrom,
 * CopyFromNewPatchDetails and Clear. Two delegates describe the string-based store that
 * ConfigPackageHelper reads and writes through.
 */
using System;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.Config
{

    public interface IReadOnlyOlpConfigPackage
    {
        string PackageFileName { get; }
        long PackageFileSize { get; }
        string PatchName { get; }
        PatchStatusCode PatchStatus { get; }
        string PatchType { get; }
        Version ProductVersion { get; }
        string ReleaseNotes { get; }
        string SerialNumber { get; }

        DateTime? SunsetDateTime { get; }
        TimeSpan? InstallTime { get; }
        int PatchDetailsId { get; }
        string CommandLineArgs { get; }
        string FileChecksum { get; }
        string PackageFileLocation { get; }
    }

    /// <summary>
    /// Each property here hides the read-only one. An implementation serves both, so reads through
    /// either interface return the same value.
    /// </summary>
    public interface IOlpConfigPackage : IReadOnlyOlpConfigPackage
    {
        new string PackageFileName { get; set; }
        new long PackageFileSize { get; set; }
        new string PatchName { get; set; }
        new PatchStatusCode PatchStatus { get; set; }
        new string PatchType { get; set; }
        new Version ProductVersion { get; set; }
        new string ReleaseNotes { get; set; }
        new string SerialNumber { get; set; }

        new DateTime? SunsetDateTime { get; set; }
        new TimeSpan? InstallTime { get; set; }
        new int PatchDetailsId { get; set; }
        new string CommandLineArgs { get; set; }
        new string FileChecksum { get; set; }
        new string PackageFileLocation { get; set; }

        void CopyFrom(IOlpConfigPackage source);
        void CopyFromNewPatchDetails(NewPatchDetails details);
        void Clear();
    }

    /// <summary>
    /// The version type is nullable, so a store call may carry no version type, although
    /// ConfigPackageHelper always passes one. Values travel as strings, and callers convert them.
    /// </summary>
    public delegate string ConfigGetter(SupportedProduct product, UpgradePackageVersionType? packageType, string property);
    public delegate void ConfigSetter(SupportedProduct product, UpgradePackageVersionType? packageType, string property, string value);

}
