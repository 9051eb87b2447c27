/*
 * Builds or completes the XML configuration document in place. When the document has no root
 * element, it writes a full default configuration with every setting, an empty node set for each
 * product, and next download and install times based on today's date from the injected clock. When
 * a root already exists, it only adds a missing ProductDetails element and any missing product
 * nodes, so values already in the file are never overwritten. Both paths share
 * AppendProductConfiguration, so new and upgraded files get the same product layout.
 */
namespace Ixdevia.Enterprise.OnlinePatch.Config
{
    using System;
    using System.Globalization;
    using System.Xml;
    using log4net;
    using Log = Ixdevia.Enterprise.OnlinePatch.Log.OnlinePatchTrace;
    using Abstraction;
    using Application;

    /// <summary>
    /// Initialises the configuration at OlpConfig.config
    /// - New file being created.
    /// - Members that don't exist in the old configuration file are created with default values when the old file is used.
    /// </summary>
    public class OlpConfigInitialiser : IOlpConfigInitialiser
    {
        private static readonly Log Log = new Log("OLP.Application.ConfigInitialiser", "ConfigInitialiser");
        /// <summary>
        /// Used only when a new file is built, to date the NextDownloadStartTime and
        /// NextInstallStartTime values.
        /// </summary>
        private readonly IClock _clock;

        public OlpConfigInitialiser(IClock clock)
        {
            // A null clock is rejected here, not later when a new file is created and the clock is
            // first read.
            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }
            _clock = clock;
        }

        /// <summary>
        /// Initialises the xml reference.
        /// </summary>
        /// <param name="xmlDoc">XmlDocument instance</param>
        public void Initialise(XmlDocument xmlDoc)
        {
            // An empty or unloaded XmlDocument has no root element, which is the sign that a new
            // file must be built.
            if (xmlDoc.DocumentElement == null)
            {
                CreateConfigurationFile(xmlDoc);
                return;
            }

            // The lookup is relative to the document, so it finds the existing root only when that
            // root is named Configuration.
            XmlNode configurationNode = xmlDoc.SelectSingleNode("Configuration");

            XmlElement productDetails = configurationNode["ProductDetails"];
            if (productDetails == null)
            {
                productDetails = xmlDoc.CreateElement("ProductDetails");
                // In an upgraded file the element is appended after all existing children, so it
                // can sit in a different position than in a newly built file.
                configurationNode.AppendChild(productDetails);
            }

            foreach (var product in ConfigurationKeys.Products)
            {
                // Only the product element's presence is checked, by the same name
                // AppendProductConfiguration gives it from product.ToString(); an existing product
                // node missing some inner elements is left as it is.
                if (xmlDoc.SelectSingleNode("Configuration/ProductDetails/" + product) == null)
                {
                    AppendProductConfiguration(xmlDoc, productDetails, product);
                }
            }
        }

        /// <summary>
        /// Creates configuration file with default information.
        /// </summary>
        /// <param name="xmlDoc">XmlDocument instance</param>
        private void CreateConfigurationFile(XmlDocument xmlDoc)
        {
            // Any exception is logged and swallowed, so the caller gets no error and the document
            // may be left only partly built.
            try
            {
                // The root must be appended first so that DocumentElement on the next line returns
                // it.
                xmlDoc.AppendChild(xmlDoc.CreateElement("Configuration"));
                var configXmlNode = xmlDoc.DocumentElement;

                XmlElement updateCheckTime = xmlDoc.CreateElement("UpdateCheckTime");
                XmlElement downloadStartTime = xmlDoc.CreateElement("DownloadStartTime");
                XmlElement installStartTime = xmlDoc.CreateElement("InstallStartTime");
                XmlElement lastTimestamp = xmlDoc.CreateElement("LastUpdateCheckTimestamp");
                XmlElement autoDownload = xmlDoc.CreateElement("AutoDownload");
                XmlElement autoInstall = xmlDoc.CreateElement("AutoInstall");
                XmlElement neverCheckForUpdates = xmlDoc.CreateElement("NeverCheckUpgrade");
                XmlElement terminalRollout = xmlDoc.CreateElement("TerminalRollout");
                XmlElement siteOverwriteSettings = xmlDoc.CreateElement("SiteOverwriteSettings");
                XmlElement serverRediscoveryPeriodDays = xmlDoc.CreateElement("ServerRediscoveryPeriodDays");
                XmlElement nextDownloadStartTime = xmlDoc.CreateElement("NextDownloadStartTime");
                XmlElement nextInstallStartTime = xmlDoc.CreateElement("NextInstallStartTime");
                XmlElement productDetails = xmlDoc.CreateElement("ProductDetails");
                XmlElement shutdownGracePeriodMinutes = xmlDoc.CreateElement("ShutdownGracePeriodMinutes");
                XmlElement serviceStatus = xmlDoc.CreateElement("ServiceStatus");
                XmlElement serviceMode = xmlDoc.CreateElement("ServiceMode");
                XmlElement serverTerminalName = xmlDoc.CreateElement("ServerTerminalName");

                configXmlNode.AppendChild(serviceStatus);
                serviceStatus.InnerText = ConfigurationKeys.DefaultServiceStatus;

                configXmlNode.AppendChild(serviceMode);
                // Unknown as default
                serviceMode.InnerText = ConfigurationKeys.DefaultServiceMode;

                configXmlNode.AppendChild(serverTerminalName);
                // No server terminal name is known yet, so the element is written empty.
                serverTerminalName.InnerText = String.Empty;

                configXmlNode.AppendChild(updateCheckTime);
                // Some legacy code requires difference on this time in terms of checking "is install scheduled for midnight".
                updateCheckTime.InnerText = ConfigurationKeys.DefaultUpdateCheckTime;
                configXmlNode.AppendChild(downloadStartTime);
                downloadStartTime.InnerText = ConfigurationKeys.DefaultDownloadStartTime;
                configXmlNode.AppendChild(installStartTime);
                installStartTime.InnerText = ConfigurationKeys.DefaultInstallStartTime;

                // Every product gets its node set here because a new file has none; the presence
                // check in Initialise is not needed.
                configXmlNode.AppendChild(productDetails);
                foreach (var product in ConfigurationKeys.Products)
                {
                    AppendProductConfiguration(xmlDoc, productDetails, product);
                }

                configXmlNode.AppendChild(lastTimestamp);
                lastTimestamp.InnerText = ConfigurationKeys.DefaultLastUpdateCheckTimestamp;
                configXmlNode.AppendChild(autoDownload);
                autoDownload.InnerText = ConfigurationKeys.DefaultAutoDownload;
                configXmlNode.AppendChild(autoInstall);
                autoInstall.InnerText = ConfigurationKeys.DefaultAutoInstall;
                configXmlNode.AppendChild(neverCheckForUpdates);
                neverCheckForUpdates.InnerText = ConfigurationKeys.DefaultNeverCheckUpgrade;
                configXmlNode.AppendChild(terminalRollout);
                terminalRollout.InnerText = ConfigurationKeys.DefaultTerminalRollout;
                configXmlNode.AppendChild(siteOverwriteSettings);
                siteOverwriteSettings.InnerText = ConfigurationKeys.DefaultSiteOverwriteSettings;
                configXmlNode.AppendChild(serverRediscoveryPeriodDays);
                // The integer default is turned into text through XmlUtil.FormatInt, not written
                // directly.
                serverRediscoveryPeriodDays.InnerText = XmlUtil.FormatInt(ConfigurationKeys.DefaultServerRediscoveryPeriodDays);

                configXmlNode.AppendChild(shutdownGracePeriodMinutes);
                shutdownGracePeriodMinutes.InnerText = XmlUtil.FormatInt(ConfigurationKeys.DefaultShutdownGracePeriodMinutes);

                // Using today as initial value with time set.
                configXmlNode.AppendChild(nextDownloadStartTime);
                // The "d" format with the invariant culture gives the short date as
                // month/day/four-digit year, followed by a space and the default download time, so
                // the first scheduled download falls on the day the file is built.
                nextDownloadStartTime.InnerText = _clock.LocalNow.ToString("d", CultureInfo.InvariantCulture) + " " + ConfigurationKeys.DefaultDownloadStartTime;
                configXmlNode.AppendChild(nextInstallStartTime);
                // Built the same way as the download value, using the default install time.
                nextInstallStartTime.InnerText = _clock.LocalNow.ToString("d", CultureInfo.InvariantCulture) + " " + ConfigurationKeys.DefaultInstallStartTime;
            }
            catch (Exception ex)
            {
                // Logging is the only sign that building the new file failed.
                Log.Error("Error occured while creating new configuration file: {0}", ex);
            }
        }

        /// <summary>
        /// Appends product configuraiton with default values
        /// </summary>
        /// <param name="xmlDoc">OLP configuration file XML representation instance</param>
        /// <param name="productDetails">Reference to &lt;ProductDetails&gt; XML node</param>
        /// <param name="product">Product whose configuration node is appended</param>
        private static void AppendProductConfiguration(XmlDocument xmlDoc, XmlElement productDetails, SupportedProduct product)
        {
            // The element name comes from the enum value's name, so Initialise can find it with
            // the same text in its XPath.
            XmlElement productNode = xmlDoc.CreateElement(product.ToString());
            productDetails.AppendChild(productNode);

            // Builds a two-level block: one element for each version type, each holding one empty
            // element for each version detail name, so a product gets their product's worth of
            // nodes.
            foreach (var type in ConfigurationKeys.VersionTypes)
            {
                XmlElement availableVersion = xmlDoc.CreateElement(type);
                productNode.AppendChild(availableVersion);

                foreach (var value in ConfigurationKeys.VersionDetails)
                {
                    XmlElement versionNode = xmlDoc.CreateElement(value);
                    availableVersion.AppendChild(versionNode);
                }
            }

            // These per-product flags and client package fields are left empty here.
            productNode.AppendChild(xmlDoc.CreateElement("IsRolloutActive"));

            productNode.AppendChild(xmlDoc.CreateElement("ProductVersionForClient"));
            productNode.AppendChild(xmlDoc.CreateElement("PatchTypeForClient"));
            productNode.AppendChild(xmlDoc.CreateElement("PatchDetailsIdForClient"));
            productNode.AppendChild(xmlDoc.CreateElement("ProductPackageNameForClient"));
            productNode.AppendChild(xmlDoc.CreateElement("CommandLineArgsForClient"));
            productNode.AppendChild(xmlDoc.CreateElement("FileChecksumForClient"));
            productNode.AppendChild(xmlDoc.CreateElement("LastDiscardedVersion"));
            productNode.AppendChild(xmlDoc.CreateElement("InstallationInProgress"));
        }
    }
}
