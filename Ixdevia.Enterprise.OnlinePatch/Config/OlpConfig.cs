/*
 * Gives typed access to settings that OlpConfigProvider stores as text under slash-separated
 * paths. Each property reads its path with a fallback and parses the result, or formats a value
 * and writes it straight back, so no values are cached here. Per-product data goes through three
 * ConfigProductHelper objects. Their Getter and Setter delegates route to TryGetProductDetails and
 * TrySetProductDetails, which build
 * "Configuration/ProductDetails/{product}[/{versionType}]/{key}". The same instance serves both
 * the writable IOlpConfig and the IReadOnlyOlpConfig views.
 */
using System;

using System.Globalization;
using System.Xml;
using System.Collections.Generic;

using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using System.Linq;

namespace Ixdevia.Enterprise.OnlinePatch.Config
{
    public class OlpConfig : IOlpConfig, IReadOnlyOlpConfig
    {
        readonly IClock _clock;
        readonly OlpConfigProvider _olpConfigProvider;
        readonly ConfigProductHelper _pos;
        readonly ConfigProductHelper _onlineBackup;
        readonly ConfigProductHelper _upgradeService;
        /// <summary>
        /// The array order, POS, then OnlineBackup, then UpgradeService, is the order in which
        /// Products enumerates.
        /// </summary>
        readonly ConfigProductHelper[] _products;


        /// <summary>
        /// The helpers receive delegates bound to this instance, so every product read and write
        /// goes through this object's provider.
        /// </summary>
        public OlpConfig(OlpConfigProvider olpConfigProvider, IClock clock)
        {
            if (olpConfigProvider == null)
            {
                throw new ArgumentNullException("olpConfigProvider");
            }

            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }

            _olpConfigProvider = olpConfigProvider;
            _clock = clock;

            _pos = new ConfigProductHelper(Getter, Setter, SupportedProduct.POS);

            _onlineBackup = new ConfigProductHelper(Getter, Setter, SupportedProduct.OnlineBackup);

            _upgradeService = new ConfigProductHelper(Getter, Setter, SupportedProduct.UpgradeService);

            _products = new[] { _pos, _onlineBackup, _upgradeService };
        }

        private string Getter(SupportedProduct product, UpgradePackageVersionType? packageType, string key)
        {
            if (packageType.HasValue)
                return TryGetProductDetails(product, packageType.Value, key);

            return TryGetProductDetails(product, key);
        }

        /// <summary>
        /// Mirrors Getter: a null version type writes at product level, otherwise the version-type
        /// segment is included.
        /// </summary>
        private void Setter(SupportedProduct product, UpgradePackageVersionType? packageType, string key, string value)
        {
            if (!packageType.HasValue)
            {
                TrySetProductDetails(product, key, value);

                return;
            }

            TrySetProductDetails(product, packageType.Value, key, value);
        }

        #region IReadOnlyOlpConfig Members

        /// <summary>
        /// Both views return the same array; IEnumerable covariance lets ConfigProductHelper[]
        /// stand in for either product interface.
        /// </summary>
        IEnumerable<IReadOnlyOlpConfigProduct> IReadOnlyOlpConfig.Products { get { return _products; } }

        public IEnumerable<IOlpConfigProduct> Products { get { return _products; } }

        IReadOnlyOlpConfigProduct IReadOnlyOlpConfig.this[SupportedProduct product]
        {
            get { return GetProduct(product); }
        }

        public IOlpConfigProduct this[SupportedProduct product]
        {
            get { return GetProduct(product); }
        }

        /// <summary>
        /// Any value other than the three products, SENTINEL for example, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        ConfigProductHelper GetProduct(SupportedProduct product)
        {
            switch (product)
            {
                case SupportedProduct.POS:
                    return _pos;

                case SupportedProduct.OnlineBackup:
                    return _onlineBackup;

                case SupportedProduct.UpgradeService:
                    return _upgradeService;

                default:
                    throw new ArgumentOutOfRangeException("product");
            }
        }

        IReadOnlyOlpConfigProduct IReadOnlyOlpConfig.Pos { get { return _pos; } }

        IReadOnlyOlpConfigProduct IReadOnlyOlpConfig.OnlineBackup { get { return _onlineBackup; } }

        IReadOnlyOlpConfigProduct IReadOnlyOlpConfig.UpgradeService { get { return _upgradeService; } }

        public IOlpConfigProduct Pos { get { return _pos; } }

        public IOlpConfigProduct OnlineBackup { get { return _onlineBackup; } }

        public IOlpConfigProduct UpgradeService { get { return _upgradeService; } }

        /// <summary>
        /// A plain in-memory property, not stored through the provider, so it starts at
        /// DateTime.MinValue on each new instance.
        /// </summary>
        public DateTime LastConfigurationsReadDateTime { get; set; }

        // this may specify a time in all capital letters using the words like AM and PM 
        // intentionally left this way to avoice regressions / errors with the rest of the codebase.
        public DateTime UpdateCheckTime
        {
            // A missing value falls back to the clock's current local time, formatted with the
            // current culture's short time pattern (for example "3:00 PM" under en-US), so
            // ParseTime must accept that form.
            get { return XmlUtil.ParseTime(_olpConfigProvider.Read(ConfigurationKeys.UpdateCheckTimePath, _clock.LocalNow.ToShortTimeString())); }
            set { _olpConfigProvider.Write(ConfigurationKeys.UpdateCheckTimePath, XmlUtil.FormatTime(value)); }
        }

        public Guid BitsJobId
        {
            get { return XmlUtil.ParseGuid(_olpConfigProvider.Read(ConfigurationKeys.BitsJobIdPath, string.Empty)); }
            set { _olpConfigProvider.Write(ConfigurationKeys.BitsJobIdPath, XmlUtil.FormatGuid(value)); }
        }

        // this may specify a time in all capital letters using the words like AM and PM 
        // intentionally left this way to avoice regressions / errors with the rest of the codebase.
        public DateTime DownloadStartTime
        {
            get { return XmlUtil.ParseTime(_olpConfigProvider.Read(ConfigurationKeys.DownloadStartTimePath, _clock.LocalNow.ToShortTimeString())); }
            set { _olpConfigProvider.Write(ConfigurationKeys.DownloadStartTimePath, XmlUtil.FormatTime(value)); }
        }

        // this may specify a time in all capital letters using the words like AM and PM 
        // intentionally left this way to avoice regressions / errors with the rest of the codebase.
        public DateTime InstallStartTime
        {
            get { return XmlUtil.ParseTime(_olpConfigProvider.Read(ConfigurationKeys.InstallStartTimePath, _clock.LocalNow.ToShortTimeString())); }
            set { _olpConfigProvider.Write(ConfigurationKeys.InstallStartTimePath, XmlUtil.FormatTime(value)); }
        }

        public DateTime? LastUpdateCheckTimestamp
        {
            get
            {
                // A missing or empty value yields null. Unparseable text also yields null instead
                // of throwing.
                var stringValue = _olpConfigProvider.Read(ConfigurationKeys.LastUpdateCheckTimestampPath, @"");
                if (string.IsNullOrEmpty(stringValue))
                {
                    return null;
                }

                DateTime ret;
                // Parsing and the setter both use the invariant culture, so a written timestamp
                // reads back the same whatever the machine's culture.
                if (!DateTime.TryParse(stringValue, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out ret))
                {
                    return null;
                }

                return ret;
            }
            set
            {
                // Null is stored as an empty string, which the getter turns back into null.
                var timestampValue = !value.HasValue ? @"" : value.Value.ToString(DateTimeFormatInfo.InvariantInfo);
                _olpConfigProvider.Write(ConfigurationKeys.LastUpdateCheckTimestampPath, timestampValue);
            }
        }

        public bool AutoDownload
        {
            // The fallback is computed from the text default: "true" == "true" gives true here,
            // and for AutoInstall "false" gives false. The provider's typed bool Read interprets
            // whatever text is stored.
            get { return _olpConfigProvider.Read(ConfigurationKeys.AutoDownloadPath, ConfigurationKeys.DefaultAutoDownload == ConfigurationKeys.BoolTrueValueString); }
            set { _olpConfigProvider.Write(ConfigurationKeys.AutoDownloadPath, XmlUtil.FormatBool(value)); }
        }

        public bool AutoInstall
        {
            get { return _olpConfigProvider.Read(ConfigurationKeys.AutoInstallPath, ConfigurationKeys.DefaultAutoInstall == ConfigurationKeys.BoolTrueValueString); }
            set { _olpConfigProvider.Write(ConfigurationKeys.AutoInstallPath, XmlUtil.FormatBool(value)); }
        }

        public bool NeverCheckUpgrade
        {
            get { return _olpConfigProvider.Read(ConfigurationKeys.NeverCheckUpgradePath, ConfigurationKeys.DefaultNeverCheckUpgrade == ConfigurationKeys.BoolTrueValueString); }
            set { _olpConfigProvider.Write(ConfigurationKeys.NeverCheckUpgradePath, XmlUtil.FormatBool(value)); }
        }

        public bool TerminalRollout
        {
            get { return _olpConfigProvider.Read(ConfigurationKeys.TerminalRolloutPath, ConfigurationKeys.DefaultTerminalRollout == ConfigurationKeys.BoolTrueValueString); }
            set { _olpConfigProvider.Write(ConfigurationKeys.TerminalRolloutPath, XmlUtil.FormatBool(value)); }
        }

        public bool SiteOverwriteSettings
        {
            get { return _olpConfigProvider.Read(ConfigurationKeys.SiteOverwriteSettingsPath, ConfigurationKeys.DefaultSiteOverwriteSettings == ConfigurationKeys.BoolTrueValueString); }
            set { _olpConfigProvider.Write(ConfigurationKeys.SiteOverwriteSettingsPath, XmlUtil.FormatBool(value)); }
        }

        public int ServerRediscoveryPeriodDays
        {
            // Uses the provider's int overloads; an absent value reads as 5.
            get { return _olpConfigProvider.Read(ConfigurationKeys.ServerRediscoveryPeriodDaysPath, ConfigurationKeys.DefaultServerRediscoveryPeriodDays); }
            set { _olpConfigProvider.Write(ConfigurationKeys.ServerRediscoveryPeriodDaysPath, value); }
        }

        public int ShutdownGracePeriodMinutes
        {
            get { return _olpConfigProvider.Read(ConfigurationKeys.ShutdownGracePeriodMinutesPath, ConfigurationKeys.DefaultShutdownGracePeriodMinutes); }
            set { _olpConfigProvider.Write(ConfigurationKeys.ShutdownGracePeriodMinutesPath, value); }
        }

        public DateTime NextDownloadStartTime
        {
            // A missing value falls back to the clock's current local time in invariant format,
            // which ParseDateTime must accept; NextInstallStartTime below works the same way.
            get { return XmlUtil.ParseDateTime(_olpConfigProvider.Read(ConfigurationKeys.NextDownloadStartTimePath, _clock.LocalNow.ToString(CultureInfo.InvariantCulture))); }
            set { _olpConfigProvider.Write(ConfigurationKeys.NextDownloadStartTimePath, XmlUtil.FormatDateTime(value)); }
        }

        public DateTime NextInstallStartTime
        {
            get { return XmlUtil.ParseDateTime(_olpConfigProvider.Read(ConfigurationKeys.NextInstallStartTimePath, _clock.LocalNow.ToString(CultureInfo.InvariantCulture))); }
            set { _olpConfigProvider.Write(ConfigurationKeys.NextInstallStartTimePath, XmlUtil.FormatDateTime(value)); }
        }

        public UpgraderApplicationStatus ServiceStatus
        {
            get
            {
                // The default is applied twice: as the Read fallback and again if the stored text
                // is empty, so both cases yield Normal.
                var value = _olpConfigProvider.Read(ConfigurationKeys.ServiceStatusPath, ConfigurationKeys.DefaultServiceStatus);

                if (string.IsNullOrEmpty(value))
                {
                    value = ConfigurationKeys.DefaultServiceStatus; // make sure we have a default on first retrieval
                }

                // Enum.Parse is case-sensitive here and throws ArgumentException for text that
                // names no UpgraderApplicationStatus member.
                return (UpgraderApplicationStatus)Enum.Parse(typeof(UpgraderApplicationStatus), value);
            }
            set { _olpConfigProvider.Write(ConfigurationKeys.ServiceStatusPath, value.ToString()); }
        }

        public Mode ServiceMode
        {
            get
            {
                // Works like ServiceStatus: a missing or empty value becomes Unknown, and unknown
                // text makes Enum.Parse throw.
                var value = _olpConfigProvider.Read(ConfigurationKeys.ServiceModePath, ConfigurationKeys.DefaultServiceMode);

                if (string.IsNullOrEmpty(value))
                {
                    value = ConfigurationKeys.DefaultServiceMode; // make sure we have a default on first retrieval
                }

                return (Mode)Enum.Parse(typeof(Mode), value);
            }
            set { _olpConfigProvider.Write(ConfigurationKeys.ServiceModePath, value.ToString()); }
        }

        public string ServerTerminalName
        {
            get { return _olpConfigProvider.Read(ConfigurationKeys.ServerTerminalNamePath, string.Empty); }
            set { _olpConfigProvider.Write(ConfigurationKeys.ServerTerminalNamePath, value); }
        }

        //-----------------------------------------------------------------------------
        // GetProductDetails
        //-----------------------------------------------------------------------------
        public string TryGetProductDetails(SupportedProduct product, UpgradePackageVersionType versionType, string keyName)
        {
            // Enum values are formatted by name. For example POS with key PatchName gives
            // "Configuration/ProductDetails/POS/{versionType}/PatchName". An absent value reads as
            // empty.
            var keyPath = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}/{3}", ConfigurationKeys.ProductDetailsPath, product, versionType, keyName);
            return _olpConfigProvider.Read(keyPath, string.Empty);
        }

        public string TryGetProductDetails(SupportedProduct product, string keyName)
        {
            // format of those settings is
            // product/keyName
            var keyPath = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}", ConfigurationKeys.ProductDetailsPath, product, keyName);
            var value = _olpConfigProvider.Read(keyPath, string.Empty);

            if (string.IsNullOrEmpty(value))
            {
                if (keyName == @"ProductVersionForClient" || keyName == @"LastDiscardedVersion")
                {
                    value = @"0.0.0.0";
                }
            }
            return value;
        }

        //-----------------------------------------------------------------------------
        // SetProductDetails
        //-----------------------------------------------------------------------------
        public void TrySetProductDetails(SupportedProduct product, UpgradePackageVersionType versionType, string keyName, string value)
        {
            // Uses the same path layout as the four-segment TryGetProductDetails, so a value
            // written here is read back there.
            var keyPath = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}/{3}", ConfigurationKeys.ProductDetailsPath, product, versionType, keyName);
            _olpConfigProvider.Write(keyPath, value);
        }

        public void TrySetProductDetails(SupportedProduct product, string keyName, string value)
        {
            // format of those settings is
            // product/keyName
            var keyPath = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}", ConfigurationKeys.ProductDetailsPath, product, keyName);
            _olpConfigProvider.Write(keyPath, value);
        }

        //-----------------------------------------------------------------------------
        // ClearProductVersionDetails
        //-----------------------------------------------------------------------------
        public void ClearProductVersionDetails(SupportedProduct product, UpgradePackageVersionType versionType)
        {
            string keyPath;
            // Writes an empty string to each of the thirteen VersionDetails keys instead of
            // removing them, so later reads return empty and keys outside the list are left as
            // they are.
            foreach (var detailKeyName in ConfigurationKeys.VersionDetails)
            {
                keyPath = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}/{3}", ConfigurationKeys.ProductDetailsPath, product, versionType, detailKeyName);
                _olpConfigProvider.Write(keyPath, string.Empty);
            }
        }

        //-----------------------------------------------------------------------------
        // CloneProductVersionDetails
        //-----------------------------------------------------------------------------
        public void CloneProductVersionDetails(SupportedProduct product, UpgradePackageVersionType fromVersionType, UpgradePackageVersionType toVersionType)
        {
            string fromKeyPath, toKeyPath, fromValue;

            // Copies each of the thirteen keys. A missing source value is written as an empty
            // string, so every listed target key is overwritten. Keys outside VersionDetails are
            // not copied.
            foreach (var detailKeyName in ConfigurationKeys.VersionDetails)
            {
                fromKeyPath = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}/{3}", ConfigurationKeys.ProductDetailsPath, product, fromVersionType, detailKeyName);
                toKeyPath = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}/{3}", ConfigurationKeys.ProductDetailsPath, product, toVersionType, detailKeyName);

                // read value from one location ... and write to the other
                fromValue = _olpConfigProvider.Read(fromKeyPath, string.Empty);
                _olpConfigProvider.Write(toKeyPath, fromValue);
            }
        }

        //-----------------------------------------------------------------------------
        // ReadConfigurationFile
        //-----------------------------------------------------------------------------
        public XmlDocument ReadConfigurationFile()
        {
            // Passes straight through to the provider.
            return _olpConfigProvider.ReadConfigurationFile();
        }

        // Copy config settings from another configuration
        public void CopySettings(IReadOnlyOlpConfig newConfig)
        {
            // Copies only these eight settings, each written immediately. If a read fails partway,
            // the settings already copied stay written, and a null argument throws
            // NullReferenceException on the first read.
            AutoDownload = newConfig.AutoDownload;
            AutoInstall = newConfig.AutoInstall;
            DownloadStartTime = newConfig.DownloadStartTime;
            InstallStartTime = newConfig.InstallStartTime;
            NeverCheckUpgrade = newConfig.NeverCheckUpgrade;
            ShutdownGracePeriodMinutes = newConfig.ShutdownGracePeriodMinutes;
            SiteOverwriteSettings = newConfig.SiteOverwriteSettings;
            TerminalRollout = newConfig.TerminalRollout;
        }

        #endregion
    }
}
