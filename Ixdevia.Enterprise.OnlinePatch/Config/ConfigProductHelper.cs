/*
 * Exposes one product's upgrade settings as typed properties on top of a getter delegate and a
 * setter delegate. Each setting is keyed by the product id, a second key that is null at this
 * level, and a setting name. Three ConfigPackageHelper instances share the same delegates and
 * cover the available, downloaded and client package versions. Values are converted to and from
 * strings with XmlUtil on every access, so this class keeps no cached copy and each read goes back
 * to the getter.
 */
using System;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.Config
{
    public class ConfigProductHelper : IOlpConfigProduct, IReadOnlyOlpConfigProduct
    {
        private readonly ConfigGetter _getter;
        private readonly ConfigSetter _setter;
        private readonly ConfigPackageHelper _available;
        private readonly ConfigPackageHelper _downloaded;
        private readonly ConfigPackageHelper _client;
        
        /// <summary>
        /// Set once in the constructor and passed as the first key on every read and write.
        /// </summary>
        public SupportedProduct Id { get; private set; }

        public IOlpConfigPackage Available { get { return _available; } }
        public IOlpConfigPackage Downloaded { get { return _downloaded; } }
        public IOlpConfigPackage Client { get { return _client; } }

        /// <summary>
        /// These explicit implementations return the same helper objects as the public properties,
        /// typed as read-only. Both interfaces therefore share one set of package objects.
        /// </summary>
        IReadOnlyOlpConfigPackage IReadOnlyOlpConfigProduct.Available { get { return _available; } }
        IReadOnlyOlpConfigPackage IReadOnlyOlpConfigProduct.Downloaded { get { return _downloaded; } }
        IReadOnlyOlpConfigPackage IReadOnlyOlpConfigProduct.Client { get { return _client; } }

        public ConfigProductHelper(ConfigGetter getter, ConfigSetter setter, SupportedProduct product)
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

            Id = product;
            // The three package helpers receive the same getter and setter and differ only in
            // version type, so writes through any of them go through the one setter.
            _available = new ConfigPackageHelper(getter, setter, product, UpgradePackageVersionType.AvailableVersion);
            _downloaded = new ConfigPackageHelper(getter, setter, product, UpgradePackageVersionType.DownloadedVersion);
            _client = new ConfigPackageHelper(getter, setter, product, UpgradePackageVersionType.ClientVersion);
        }
        
        /// <summary>
        /// Both indexers go through GetPackage, so indexing returns the same instance as the named
        /// property. For example, this[DownloadedVersion] is the Downloaded object.
        /// </summary>
        IReadOnlyOlpConfigPackage IReadOnlyOlpConfigProduct.this[UpgradePackageVersionType versionType] { get { return GetPackage(versionType); } }
        IOlpConfigPackage IOlpConfigProduct.this[UpgradePackageVersionType versionType] { get { return GetPackage(versionType); } }

        private ConfigPackageHelper GetPackage(UpgradePackageVersionType versionType)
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
                    // Here an undefined enum value throws, whereas Clear silently ignores one.
                    throw new ArgumentOutOfRangeException("versionType");
            }
        }

        public bool InstallationInProgress
        {
            // The stored string is parsed again on each get, and each set writes the formatted
            // string straight through the setter.
            get { return XmlUtil.ParseBool(_getter(Id, null, "InstallationInProgress")); }
            set { _setter(Id, null, "InstallationInProgress", XmlUtil.FormatBool(value)); }
        }

        public DateTime LastInstallAttemptTime
        {
            get { return XmlUtil.ParseDateTime(_getter(Id, null, "LastInstallAttemptTime")); }
            set { _setter(Id, null, "LastInstallAttemptTime", XmlUtil.FormatDateTime(value)); }
        }

        public Version LastDiscardedVersion
        {
            get { return XmlUtil.ParseVersion(_getter(Id, null, "LastDiscardedVersion")); }
            set { _setter(Id, null, "LastDiscardedVersion", XmlUtil.FormatVersion(value)); }
        }

        public bool IsRolloutActive
        {
            get { return XmlUtil.ParseBool(_getter(Id, null, "IsRolloutActive")); }
            set { _setter(Id, null, "IsRolloutActive", XmlUtil.FormatBool(value)); }
        }

        /// <summary>
        /// Forwards to the matching package's Clear. A value outside the three known version types
        /// matches no case and does nothing.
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

                case UpgradePackageVersionType.ClientVersion:
                    Client.Clear();
                    break;
            }
        }
        }
}
