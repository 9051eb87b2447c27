/*
 * Presents the service's global update settings and three per-product settings objects through a
 * writable and a read-only interface, all backed by one pair of getter and setter delegates. Every
 * global property converts between a typed value and a string with XmlUtil, and reads or writes it
 * under the fixed SENTINEL product with a null second argument. The per-product objects are
 * created once in the constructor and shared by both interfaces, so a change made through
 * IOlpConfig is seen through IReadOnlyOlpConfig. No value is cached here; each get and set goes
 * straight through the delegates.
 */
using System;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.Config
{
    using System.Collections.Generic;

    public class ConfigHelper : IOlpConfig, IReadOnlyOlpConfig
    {
        /// <summary>
        /// Product identifier passed with every global setting, which keeps these keys apart from
        /// the POS, OnlineBackup and UpgradeService settings that the ConfigProductHelper instances
        /// handle.
        /// </summary>
        private const SupportedProduct Product = SupportedProduct.SENTINEL;

        private readonly ConfigGetter _getter;
        private readonly ConfigSetter _setter;

        private readonly ConfigProductHelper _pos;
        private readonly ConfigProductHelper _onlineBackup;
        private readonly ConfigProductHelper _upgradeService;
        /// <summary>
        /// Fixed order POS, OnlineBackup, UpgradeService; both Products properties enumerate this
        /// same array in that order.
        /// </summary>
        private readonly ConfigProductHelper[] _products;

        public ConfigHelper(ConfigGetter getter, ConfigSetter setter)
        {
            // Checked before any helper is built, because every helper captures these same
            // delegates and would otherwise fail only on first access.
            if (getter == null)
                throw new ArgumentNullException("getter");
            if (setter == null)
                throw new ArgumentNullException("setter");

            this._getter = getter;
            this._setter = setter;

            this._pos = new ConfigProductHelper(getter, setter, SupportedProduct.POS);
            this._onlineBackup = new ConfigProductHelper(getter, setter, SupportedProduct.OnlineBackup);
            this._upgradeService = new ConfigProductHelper(getter, setter, SupportedProduct.UpgradeService);
            // Holds the same instances as the three fields, not copies, so enumeration and named
            // access reach the same objects.
            this._products = new[] { this._pos, this._onlineBackup, this._upgradeService };
        }

        public IOlpConfigProduct Pos { get { return this._pos; } }
        public IOlpConfigProduct OnlineBackup { get { return this._onlineBackup; } }
        public IOlpConfigProduct UpgradeService { get { return this._upgradeService; } }

        /// <summary>
        /// The explicit implementations return the same objects as the public properties, seen
        /// through their read-only interface.
        /// </summary>
        IReadOnlyOlpConfigProduct IReadOnlyOlpConfig.Pos { get { return this._pos; } }
        IReadOnlyOlpConfigProduct IReadOnlyOlpConfig.OnlineBackup { get { return this._onlineBackup; } }
        IReadOnlyOlpConfigProduct IReadOnlyOlpConfig.UpgradeService { get { return this._upgradeService; } }

        IEnumerable<IReadOnlyOlpConfigProduct> IReadOnlyOlpConfig.Products { get { return _products; } }
        public IEnumerable<IOlpConfigProduct> Products { get { return _products; } }

        IOlpConfigProduct IOlpConfig.this[SupportedProduct product] { get { return GetProduct(product); } }
        IReadOnlyOlpConfigProduct IReadOnlyOlpConfig.this[SupportedProduct product] { get { return GetProduct(product); } }

        /// <summary>
        /// Backs both indexers; any value outside the three listed products, including the SENTINEL
        /// value used for global settings, throws ArgumentOutOfRangeException instead of returning
        /// null.
        /// </summary>
        private ConfigProductHelper GetProduct(SupportedProduct product)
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

        /// <summary>
        /// Both accessors here and in ServerTerminalName always throw NotSupportedException, so
        /// code holding this object as IOlpConfig must not touch either property.
        /// </summary>
        public Mode ServiceMode
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public string ServerTerminalName
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public bool AutoDownload
        {
            get { return XmlUtil.ParseBool(this._getter(Product, null, "AutoDownload")); }
            set { this._setter(Product, null, "AutoDownload", XmlUtil.FormatBool(value)); }
        }

        public bool AutoInstall
        {
            get { return XmlUtil.ParseBool(this._getter(Product, null, "AutoInstall")); }
            set { this._setter(Product, null, "AutoInstall", XmlUtil.FormatBool(value)); }
        }

        public Guid BitsJobId
        {
            // Unlike the other keys, this one is a slash-separated path under "Configuration"; the
            // getter and setter must use the identical string to address the same stored value.
            get { return XmlUtil.ParseGuid(this._getter(Product, null, "Configuration/BitsJobId")); }
            set { this._setter(Product, null, "Configuration/BitsJobId", XmlUtil.FormatGuid(value)); }
        }

        public DateTime DownloadStartTime
        {
            get { return XmlUtil.ParseDateTime(this._getter(Product, null, "DownloadStartTime")); }
            set { this._setter(Product, null, "DownloadStartTime", XmlUtil.FormatDateTime(value)); }
        }

        public DateTime InstallStartTime
        {
            get { return XmlUtil.ParseDateTime(this._getter(Product, null, "InstallStartTime")); }
            set { this._setter(Product, null, "InstallStartTime", XmlUtil.FormatDateTime(value)); }
        }

        /// <summary>
        /// The only nullable setting: a missing or empty stored string reads as null, and setting
        /// null writes an empty string, so null round-trips.
        /// </summary>
        public DateTime? LastUpdateCheckTimestamp
        {
            get
            {
                var s = this._getter(Product, null, "LastUpdateCheckTimestamp");
                // Parses with the invariant culture to match the setter, so regional settings
                // don't change how the stored text is read; text that does not parse makes
                // DateTime.Parse throw FormatException, which is not caught here.
                return string.IsNullOrEmpty(s) ? null : (DateTime?)DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
            }

            set
            {
                // Written in the invariant culture's general date format rather than through
                // XmlUtil.FormatDateTime, so this key's text form can differ from the other
                // timestamps.
                var s = value.HasValue ? value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                this._setter(Product, null, "LastUpdateCheckTimestamp", s);
            }
        }

        public bool NeverCheckUpgrade
        {
            get { return XmlUtil.ParseBool(this._getter(Product, null, "NeverCheckUpgrade")); }
            set { this._setter(Product, null, "NeverCheckUpgrade", XmlUtil.FormatBool(value)); }
        }

        public DateTime NextDownloadStartTime
        {
            get { return XmlUtil.ParseDateTime(this._getter(Product, null, "NextDownloadStartTime")); }
            set { this._setter(Product, null, "NextDownloadStartTime", XmlUtil.FormatDateTime(value)); }
        }

        public DateTime NextInstallStartTime
        {
            get { return XmlUtil.ParseDateTime(this._getter(Product, null, "NextInstallStartTime")); }
            set { this._setter(Product, null, "NextInstallStartTime", XmlUtil.FormatDateTime(value)); }
        }

        public int ShutdownGracePeriodMinutes
        {
            get { return XmlUtil.ParseInt(this._getter(Product, null, "ShutdownGracePeriodMinutes")); }
            set { this._setter(Product, null, "ShutdownGracePeriodMinutes", XmlUtil.FormatInt(value)); }
        }

        /// <summary>
        /// Routes to the matching product helper's Clear; unlike the indexer, an unlisted product
        /// value matches no case and the call does nothing.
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
                case SupportedProduct.UpgradeService:
                    UpgradeService.Clear(versionType);
                    break;
            }
        }

        public bool SiteOverwriteSettings
        {
            get { return XmlUtil.ParseBool(this._getter(Product, null, "SiteOverwriteSettings")); }
            set { this._setter(Product, null, "SiteOverwriteSettings", XmlUtil.FormatBool(value)); }
        }

        public bool TerminalRollout
        {
            get { return XmlUtil.ParseBool(this._getter(Product, null, "TerminalRollout")); }
            set { this._setter(Product, null, "TerminalRollout", XmlUtil.FormatBool(value)); }
        }

        public DateTime UpdateCheckTime
        {
            get { return XmlUtil.ParseDateTime(this._getter(Product, null, "UpdateCheckTime")); }
            set { this._setter(Product, null, "UpdateCheckTime", XmlUtil.FormatDateTime(value)); }
        }
    }
}
