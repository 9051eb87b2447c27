/*
 * Maps one product's package record for one version type onto a key-value store reached only
 * through two delegates. Each property becomes a call to the getter or setter with the fixed
 * product, the fixed version type and a property-name key. Numbers, versions, status codes and
 * times are turned to and from strings with XmlUtil on the way. Nothing is cached, so every read
 * goes back to the store and every write goes out at once. CopyFrom, CopyFromNewPatchDetails and
 * Clear are just sequences of these single-property writes.
 */
using System;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.Config
{
    public class ConfigPackageHelper : IOlpConfigPackage
    {
        /// <summary>
        /// Store access delegates. The constructor rejects null for both, so no property needs its
        /// own check.
        /// </summary>
        private readonly ConfigGetter _getter;
        private readonly ConfigSetter _setter;
        /// <summary>
        /// Product and version type are enums, so they take no null check. They stay fixed for the
        /// helper's lifetime and are passed on every store call.
        /// </summary>
        private readonly SupportedProduct _product;
        private readonly UpgradePackageVersionType _packageType;

        public ConfigPackageHelper(ConfigGetter getter, ConfigSetter setter, SupportedProduct product, UpgradePackageVersionType packageType)
        {
            if (getter == null)
            {
                throw new ArgumentNullException("getter");
            }
            if (setter == null)
            {
                throw new ArgumentNullException("setter");
            }

            _getter = getter;
            _setter = setter;
            _product = product;
            _packageType = packageType;
        }

        #region IOlpConfigPackage Implementation

        public string PackageFileName
        {
            // The key string is the store key. Renaming it here leaves values already stored under
            // the old key unreachable through this helper.
            get { return _getter(_product, _packageType, "PackageFileName"); }
            set { _setter(_product, _packageType, "PackageFileName", value); }
        }

        public long PackageFileSize
        {
            get { return XmlUtil.ParseLong(_getter(_product, _packageType, "PackageFileSize")); }
            set { _setter(_product, _packageType, "PackageFileSize", XmlUtil.FormatLong(value)); }
        }

        public string PatchName
        {
            get { return _getter(_product, _packageType, "PatchName"); }
            set { _setter(_product, _packageType, "PatchName", value); }
        }

        public PatchStatusCode PatchStatus
        {
            get { return XmlUtil.ParsePatchStatus(_getter(_product, _packageType, "PatchStatus")); }
            set { _setter(_product, _packageType, "PatchStatus", XmlUtil.FormatPatchStatus(value)); }
        }

        public string PatchType
        {
            get { return _getter(_product, _packageType, "PatchType"); }
            set { _setter(_product, _packageType, "PatchType", value); }
        }

        public Version ProductVersion
        {
            get { return XmlUtil.ParseVersion(_getter(_product, _packageType, "ProductVersion")); }
            set { _setter(_product, _packageType, "ProductVersion", XmlUtil.FormatVersion(value)); }
        }

        public string ReleaseNotes
        {
            get { return _getter(_product, _packageType, "ReleaseNotes"); }
            set { _setter(_product, _packageType, "ReleaseNotes", value); }
        }

        public string SerialNumber
        {
            get { return _getter(_product, _packageType, "SerialNumber"); }
            set { _setter(_product, _packageType, "SerialNumber", value); }
        }

        public DateTime? SunsetDateTime
        {
            get
            {
                // An absent sunset time may be stored as null or as an empty string, and both read
                // back as null.
                string text = _getter(_product, _packageType, "SunsetDateTime");
                if (string.IsNullOrEmpty(text))
                {
                    return null;
                }
                DateTime dateTime = XmlUtil.ParseDateTime(text);
                // A parsed DateTime.MinValue also counts as unset. This matches the setter, so
                // setting MinValue and reading it back gives null.
                if (dateTime != DateTime.MinValue)
                {
                    return dateTime;
                }
                return null;
            }
            set
            {
                if (value == DateTime.MinValue)
                {
                    value = null;
                }
                // A null date is written as a null string rather than being formatted, and the
                // getter reads that back as null.
                _setter(_product, _packageType, "SunsetDateTime", !value.HasValue ? null : XmlUtil.FormatDateTime(value.Value));
            }
        }

        public TimeSpan? InstallTime
        {
            // This is stored under the key InstallTimeOverride, not under the property name, so
            // code that reads the store directly must use that key.
            get { return XmlUtil.ParseNullableTimeSpan(_getter(_product, _packageType, "InstallTimeOverride")); }
            set { _setter(_product, _packageType, "InstallTimeOverride", XmlUtil.FormatNullableTimeSpan(value)); }
        }

        public int PatchDetailsId
        {
            get { return XmlUtil.ParseInt(_getter(_product, _packageType, "PatchDetailsId")); }
            set { _setter(_product, _packageType, "PatchDetailsId", XmlUtil.FormatInt(value)); }
        }

        public string CommandLineArgs
        {
            get { return _getter(_product, _packageType, "CommandLineArgs"); }
            set { _setter(_product, _packageType, "CommandLineArgs", value); }
        }

        public string FileChecksum
        {
            get { return _getter(_product, _packageType, "FileChecksum"); }
            set { _setter(_product, _packageType, "FileChecksum", value); }
        }

        public string PackageFileLocation
        {
            get { return _getter(_product, _packageType, "PackageFileLocation"); }
            set { _setter(_product, _packageType, "PackageFileLocation", value); }
        }

        /// <summary>
        /// Copies twelve values, one setter call each. SunsetDateTime and InstallTime are not
        /// copied and keep what this store already holds. A throw partway through leaves the
        /// earlier values already written.
        /// </summary>
        public void CopyFrom(IOlpConfigPackage package)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }
            ProductVersion = package.ProductVersion;
            PackageFileName = package.PackageFileName;
            PatchDetailsId = package.PatchDetailsId;
            PatchType = package.PatchType;
            PatchName = package.PatchName;
            PackageFileSize = package.PackageFileSize;
            PackageFileLocation = package.PackageFileLocation;
            FileChecksum = package.FileChecksum;
            ReleaseNotes = package.ReleaseNotes;
            PatchStatus = package.PatchStatus;
            CommandLineArgs = package.CommandLineArgs;
            SerialNumber = package.SerialNumber;
        }

        /// <summary>
        /// Fills the same twelve values from a patch record and renames fields on the way.
        /// AvailableVersion goes to ProductVersion, FileLocation to PackageFileLocation,
        /// FileChecksumValue to FileChecksum and ReleaseNotesLink to ReleaseNotes. SunsetDateTime
        /// and InstallTime are left untouched.
        /// </summary>
        public void CopyFromNewPatchDetails(NewPatchDetails details)
        {
            ProductVersion = details.AvailableVersion;
            PackageFileName = details.PackageFileName;
            PatchDetailsId = details.PatchDetailsId;
            PatchType = details.PatchType;
            PatchName = details.PatchName;
            PackageFileSize = details.PackageFileSize;
            PackageFileLocation = details.FileLocation;
            FileChecksum = details.FileChecksumValue;
            ReleaseNotes = details.ReleaseNotesLink;
            PatchStatus = details.PatchStatus;
            CommandLineArgs = details.CommandlineArgs;
            SerialNumber = details.SerialNumber;
        }

        /// <summary>
        /// Resets every field except InstallTime, which is left in place. Strings become null,
        /// numbers zero and the status Unknown. The version becomes whatever XmlUtil.ParseVersion
        /// returns for null.
        /// </summary>
        public void Clear()
        {
            SunsetDateTime = null;
            PatchDetailsId = 0;
            CommandLineArgs = null;
            FileChecksum = null;
            PackageFileLocation = null;
            PackageFileName = null;
            PackageFileSize = 0L;
            PatchName = null;
            PatchStatus = PatchStatusCode.Unknown;
            PatchType = null;
            ProductVersion = XmlUtil.ParseVersion(null);
            ReleaseNotes = null;
            SerialNumber = null;
        }

        #endregion
    }
}
