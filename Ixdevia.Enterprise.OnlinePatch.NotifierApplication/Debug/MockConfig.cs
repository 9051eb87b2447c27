/*
 * Keeps a whole online-patch configuration in memory so the debug notifier can run without
 * persisted settings. MockConfig owns three fixed MockConfigProduct objects, one each for POS,
 * OnlineBackup and UpgradeService. Each product owns three MockConfigPackage slots, for the
 * available, downloaded and client versions. The writable and read-only interfaces hand out the
 * same objects, so a change made through one view is visible through the other. Packages are
 * filled with Set, CopyFrom or CopyFromNewPatchDetails and emptied with Clear, either directly or
 * through the product and config clear methods.
 */
using System;
using System.Collections.Generic;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Config;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    // Mock implementation of IOlpConfig that stores config in memory
    public class MockConfig : IOlpConfig, IReadOnlyOlpConfig
    {
        /// <summary>
        /// Created once in the constructor and never replaced; every accessor, indexer and clear
        /// path reaches these same instances.
        /// </summary>
        private readonly MockConfigProduct _pos;
        private readonly MockConfigProduct _onlineBackup;
        private readonly MockConfigProduct _upgradeService;
        /// <summary>
        /// Holds the same three products in POS, OnlineBackup, UpgradeService order and backs both
        /// Products enumerations.
        /// </summary>
        private readonly MockConfigProduct[] _products;
        /// <summary>
        /// Explicit interface member that forwards to the public method, so both call routes clear
        /// the same data.
        /// </summary>
        void IOlpConfig.ClearProductVersionDetails(SupportedProduct product, UpgradePackageVersionType versionType)
        {
            ClearProductVersionDetails(product, versionType);
        }

        /// <summary>
        /// Every schedule time starts at creationTime except the next download and install times,
        /// which are two hours later: a config created at 09:00 gets 11:00 for both.
        /// LastUpdateCheckTimestamp stays null until something sets it.
        /// </summary>
        public MockConfig(DateTime creationTime)
        {
            _pos = new MockConfigProduct(SupportedProduct.POS);
            _onlineBackup = new MockConfigProduct(SupportedProduct.OnlineBackup);
            _upgradeService = new MockConfigProduct(SupportedProduct.UpgradeService);
            _products = new[] { _pos, _onlineBackup, _upgradeService };

            UpdateCheckTime = creationTime;
            DownloadStartTime = creationTime;
            InstallStartTime = creationTime;
            NextDownloadStartTime = creationTime.AddHours(2);
            NextInstallStartTime = creationTime.AddHours(2);

            ShutdownGracePeriodMinutes = 3;

            SiteOverwriteSettings = true;
        }

        #region IOlpConfig

        IEnumerable<IReadOnlyOlpConfigProduct> IReadOnlyOlpConfig.Products { get { return _products; } }

        public IEnumerable<IOlpConfigProduct> Products { get { return _products; } }

        /// <summary>
        /// The read-only and writable indexers share GetProduct, so both return the same object and
        /// throw for the same inputs.
        /// </summary>
        IReadOnlyOlpConfigProduct IReadOnlyOlpConfig.this[SupportedProduct product]
        {
            get { return GetProduct(product); }
        }

        public IOlpConfigProduct this[SupportedProduct product]
        {
            get { return GetProduct(product); }
        }

        /// <summary>
        /// Maps a product to its stored object. UpgradeService is matched inside the default
        /// branch, and any value beyond the three known products throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private MockConfigProduct GetProduct(SupportedProduct product)
        {
            switch (product)
            {
                case SupportedProduct.POS:
                    return _pos;

                case SupportedProduct.OnlineBackup:
                    return _onlineBackup;

                default:
                    if (product == SupportedProduct.UpgradeService)
                    {
                        return _upgradeService;
                    }
                    throw new ArgumentOutOfRangeException(nameof(product));
            }
        }

        public IOlpConfigProduct Pos { get { return _pos; } }

        public IOlpConfigProduct OnlineBackup { get { return _onlineBackup; } }

        public IOlpConfigProduct UpgradeService { get { return _upgradeService; } }

        IReadOnlyOlpConfigProduct IReadOnlyOlpConfig.Pos { get { return _pos; } }

        IReadOnlyOlpConfigProduct IReadOnlyOlpConfig.OnlineBackup { get { return _onlineBackup; } }

        IReadOnlyOlpConfigProduct IReadOnlyOlpConfig.UpgradeService { get { return _upgradeService; } }

        public Mode ServiceMode { get; set; }

        public string ServerTerminalName { get; set; }

        public bool AutoDownload { get; set; }

        public bool AutoInstall { get; set; }

        public Guid BitsJobId { get; set; }

        public DateTime DownloadStartTime { get; set; }

        public DateTime InstallStartTime { get; set; }

        public DateTime? LastUpdateCheckTimestamp { get; set; }

        public bool NeverCheckUpgrade { get; set; }

        public DateTime NextDownloadStartTime { get; set; }

        public DateTime NextInstallStartTime { get; set; }

        public int ShutdownGracePeriodMinutes { get; set; }

        /// <summary>
        /// Unlike the indexers, this ignores an unrecognised product instead of throwing. Each
        /// known product delegates to its own Clear(versionType).
        /// </summary>
        public void ClearProductVersionDetails(SupportedProduct product, UpgradePackageVersionType versionType)
        {
            switch (product)
            {
                case SupportedProduct.POS:
                    Pos.Clear(versionType);
                    break;

                case SupportedProduct.OnlineBackup:
                    OnlineBackup.Clear(versionType);
                    break;

                default:

                    if (product == SupportedProduct.UpgradeService)
                    {
                        UpgradeService.Clear(versionType);
                    }
                    break;
            }
        }

        public bool SiteOverwriteSettings { get; set; }

        public bool TerminalRollout { get; set; }

        public DateTime UpdateCheckTime { get; set; }

        #endregion IOlpConfig

        public class MockConfigProduct : IOlpConfigProduct, IReadOnlyOlpConfigProduct
        {
            private readonly MockConfigPackage _available;
            private readonly MockConfigPackage _downloaded;
            private readonly MockConfigPackage _client;

            public SupportedProduct Id { get; private set; }

            public MockConfigProduct(SupportedProduct product)
            {
                Id = product;
                _available = new MockConfigPackage();
                _downloaded = new MockConfigPackage();
                _client = new MockConfigPackage();
                LastDiscardedVersion = new Version(0, 0, 0, 0);
            }

            IReadOnlyOlpConfigPackage IReadOnlyOlpConfigProduct.this[UpgradePackageVersionType versionType]
            {
                get { return GetPackage(versionType); }
            }

            public IOlpConfigPackage this[UpgradePackageVersionType versionType]
            {
                get { return GetPackage(versionType); }
            }

            /// <summary>
            /// Picks the slot for a version type; an undefined enum value throws
            /// ArgumentOutOfRangeException.
            /// </summary>
            private MockConfigPackage GetPackage(UpgradePackageVersionType versionType)
            {
                switch (versionType)
                {
                    case UpgradePackageVersionType.AvailableVersion:
                        return _available;

                    case UpgradePackageVersionType.DownloadedVersion:
                        return _downloaded;

                    case UpgradePackageVersionType.ClientVersion:
                        return _client;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(versionType));
                }
            }

            IReadOnlyOlpConfigPackage IReadOnlyOlpConfigProduct.Available { get { return _available; } }

            IReadOnlyOlpConfigPackage IReadOnlyOlpConfigProduct.Downloaded { get { return _downloaded; } }

            IReadOnlyOlpConfigPackage IReadOnlyOlpConfigProduct.Client { get { return _client; } }

            public IOlpConfigPackage Available { get { return _available; } }

            public IOlpConfigPackage Downloaded { get { return _downloaded; } }

            public IOlpConfigPackage Client { get { return _client; } }

            public bool InstallationInProgress { get; set; }

            public Version LastDiscardedVersion { get; set; }

            public bool IsRolloutActive { get; set; }

            public DateTime LastInstallAttemptTime { get; set; }

            /// <summary>
            /// Only the available and downloaded slots can be cleared this way; ClientVersion and
            /// any other value fall through and change nothing.
            /// </summary>
            public void Clear(UpgradePackageVersionType versionType)
            {
                switch (versionType)
                {
                    case UpgradePackageVersionType.AvailableVersion:
                        Available.Clear();
                        break;

                    case UpgradePackageVersionType.DownloadedVersion:
                        Downloaded.Clear();
                        break;
                }
            }

            public void Clear()
            {
                Available.Clear();
                Downloaded.Clear();
                Client.Clear();
                InstallationInProgress = false;
                LastDiscardedVersion = null;
            }

            /// <summary>
            /// Marks the product as mid-install; apart from the property setter, Clear() is what
            /// turns the flag back off.
            /// </summary>
            public void SetInProgress()
            {
                InstallationInProgress = true;
            }
        }

        /// <summary>
        /// Flat holder for one package's details, with every property freely settable by config
        /// code or copy helpers.
        /// </summary>
        public class MockConfigPackage : IOlpConfigPackage, IReadOnlyOlpConfigPackage
        {
            public DateTime? SunsetDateTime { get; set; }

            public TimeSpan? InstallTime { get; set; }

            public int PatchDetailsId { get; set; }

            public string CommandLineArgs { get; set; }

            public string FileChecksum { get; set; }

            public string PackageFileLocation { get; set; }

            public string PackageFileName { get; set; }

            public long PackageFileSize { get; set; }

            public string PatchName { get; set; }

            public PatchStatusCode PatchStatus { get; set; }

            public string PatchType { get; set; }

            public Version ProductVersion { get; set; }

            public string ReleaseNotes { get; set; }

            public string SerialNumber { get; set; }

            /// <summary>
            /// InstallTime is not touched, so it survives a clear. ProductVersion is taken from
            /// XmlUtil.ParseVersion(null) instead of a literal null.
            /// </summary>
            public void Clear()
            {
                SunsetDateTime = null;
                PatchDetailsId = 0;
                CommandLineArgs = null;
                FileChecksum = null;
                PackageFileLocation = null;
                PackageFileName = null;
                PackageFileSize = 0;
                PatchName = null;
                PatchStatus = PatchStatusCode.Unknown;
                PatchType = null;
                ProductVersion = XmlUtil.ParseVersion(null);
                ReleaseNotes = null;
                SerialNumber = null;
            }

            /// <summary>
            /// Fills the package with fixed sample values for exercising the notifier. The
            /// releaseNotes flag chooses whether ReleaseNotes gets a link or null. SunsetDateTime
            /// uses DateTime.Today rather than an injected clock, so it is local midnight two days
            /// after today's date. InstallTime is left as it was.
            /// </summary>
            public void Set(bool releaseNotes)
            {
                SunsetDateTime = DateTime.Today.AddDays(2);
                PatchDetailsId = 1;
                CommandLineArgs = "some args";
                FileChecksum = "1234";
                PackageFileLocation = "http://example.com/something.exe";
                PackageFileName = "8.1.5.601-FOO.exe";
                PackageFileSize = 7549747;
                PatchName = "Some patch";
                PatchStatus = PatchStatusCode.Pending;
                PatchType = "Full";
                ProductVersion = new Version("8.1.5.6");
                ReleaseNotes = releaseNotes ? "http://example.com/release_notes.html" : null;
                SerialNumber = "foo_serial";
            }

            /// <summary>
            /// Copies twelve of the fourteen properties; SunsetDateTime and InstallTime keep their
            /// current values. Reference values such as ProductVersion end up shared with the
            /// source package, not cloned.
            /// </summary>
            public void CopyFrom(IOlpConfigPackage package)
            {
                if (package == null)
                {
                    throw new ArgumentNullException(nameof(package));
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
            /// Sets the same twelve properties as CopyFrom. AvailableVersion becomes
            /// ProductVersion, and the location, checksum, release notes and arguments come from
            /// differently named fields on NewPatchDetails.
            /// </summary>
            public void CopyFromNewPatchDetails(NewPatchDetails details)
            {
                if (details == null)
                {
                    throw new ArgumentNullException(nameof(details));
                }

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
        }
    }
}
