/*
 * Looks up localized user-facing text for the notifier. On first use the static constructor
 * selects resources for the thread's current culture: SetLanguage walks from that culture through
 * GetFallbackCulture toward en-AU, loads the first satellite assembly found beside the executing
 * assembly, builds resource managers for tray messages and update-form text, and switches the
 * thread's cultures to the one it found. Get then reads from those managers, with the built-in
 * en-AU tray messages tried in between, and ProductName maps products to resource keys.
 */
namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Resources;
    using System.Threading;
    using System.Reflection;
    using System.IO;
    using System.Globalization;
    using Application;

    public static class Strings
    {
        private const string s_defaultCultureString = "en-AU";
        private const string s_trayMessageResourceName = "TrayNotifierMessages";
        private const string s_formUpdateManagerResourceName = "FrmUpdateManager";

        private static ResourceManager _trayMessageResourceManager;
        private static ResourceManager _updateMessageResourceManager;

        static Strings()
        {
            // Static field initializers run before this body, so DefaultCulture is already set;
            // only the thread that first touches the class has its cultures changed here.
            SetLanguage(Thread.CurrentThread.CurrentCulture);
        }

        private static readonly CultureInfo DefaultCulture = CultureInfo.CreateSpecificCulture(s_defaultCultureString);

        /// <summary>For a culture, return a fall-back culture, i.e. a culture to be tried before the current one but after
        ///          the culture in question.</summary>
        private static CultureInfo GetFallbackCulture(CultureInfo culture)
        {
            // en-AU ends the chain, so SetLanguage's loop tries at most three cultures, e.g.
            // de-AT, then de-DE, then en-AU.
            if (culture.Name == s_defaultCultureString)
            {
                return null;
            }

            // Each listed language falls back to its preferred regional culture first; a culture
            // already equal to that one, or any other language, goes straight to en-AU, e.g. ja-JP
            // to en-AU.
            switch (culture.TwoLetterISOLanguageName)
            {
                case "de":
                    if (culture.Name != "de-DE")
                    {
                        return new CultureInfo("de-DE");
                    }
                    break;
                case "nl":
                    if (culture.Name != "nl-BE")
                    {
                        return new CultureInfo("nl-BE");
                    }
                    break;
                case "fr":
                    if (culture.Name != "fr-FR")
                    {
                        return new CultureInfo("fr-FR");
                    }
                    break;
                case "es":
                    if (culture.Name != "es-ES")
                    {
                        return new CultureInfo("es-ES");
                    }
                    break;
                default:
                    break;
            }

            return new CultureInfo(s_defaultCultureString);
        }

        /// <summary>
        /// Changes the language of the message string resource files to be loaded.
        /// </summary>
        /// <param name="culture">The desired culture.</param>
        internal static void SetLanguage(CultureInfo culture)
        {
            var currentAssemblyPath = Assembly.GetExecutingAssembly().Location;
            var currentAssemblyDir = Path.GetDirectoryName(currentAssemblyPath);
            // The satellite file is named after the executing assembly, e.g. Notifier.exe becomes
            // Notifier.resources.dll, and is looked for in a subfolder named after the culture.
            var resourceFileName = Path.ChangeExtension(Path.GetFileName(currentAssemblyPath), ".resources.dll");

            while (culture != null)
            {
                var localizedAssemblyDir = Path.Combine(currentAssemblyDir, culture.Name);
                var localizedResourcePath = Path.Combine(localizedAssemblyDir, resourceFileName);

                if (File.Exists(localizedResourcePath))
                {
                    var assembly = Assembly.LoadFile(localizedResourcePath);
                    var resourceNames = assembly.GetManifestResourceNames();

                    // The first manifest resource whose name contains each marker is used, and
                    // both markers must be found.
                    var trayMessageResourceName =
                        resourceNames.FirstOrDefault(x => x.Contains(s_trayMessageResourceName));

                    var formUpdateManagerResourceName =
                        resourceNames.FirstOrDefault(x => x.Contains(s_formUpdateManagerResourceName));

                    // Returning here leaves both managers as they were; on the first call they are
                    // still null, so Get then returns empty strings.
                    if (trayMessageResourceName == null || formUpdateManagerResourceName == null)
                    {
                        // This should never happen - the culture directory wouldn't exist if
                        // the resource strings cannot be found.
                        return;
                    }

                    // Stripping the suffix turns a name such as "X.TrayNotifierMessages.resources"
                    // into the base name ResourceManager expects; every occurrence of ".resources"
                    // is removed.
                    var trayMessageBaseName = trayMessageResourceName.Replace(".resources", string.Empty);
                    var updateMessageBaseName = formUpdateManagerResourceName.Replace(".resources", string.Empty);

                    _trayMessageResourceManager = new ResourceManager(trayMessageBaseName, assembly);
                    _updateMessageResourceManager = new ResourceManager(updateMessageBaseName, assembly);

                    // The thread's cultures are set to the culture whose files were found, which
                    // may be a fallback, e.g. de-DE on a de-AT system.
                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = culture;

                    return;
                }
                culture = GetFallbackCulture(culture);
            }

            // No localized resources found, fall back to the built-in string resources.
            _trayMessageResourceManager = Properties.TrayNotifierMessages.ResourceManager;
            // With no satellite found, only the built-in tray messages are available and the
            // thread's cultures are left unchanged.
            _updateMessageResourceManager = null;
        }

        public static string Get(string name)
        {
            // A missing manager or name gives string.Empty, whereas a name found nowhere below
            // gives null.
            if (_trayMessageResourceManager == null || string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            var value = _trayMessageResourceManager.GetString(name);

            if (value != null)
            {
                return value;
            }

            // The built-in tray messages in en-AU are tried second, so a key missing from a
            // partial translation still yields English text.
            value = Properties.TrayNotifierMessages.ResourceManager.GetString(name, DefaultCulture);

            if (value != null)
            {
                return value;
            }

            // The update-form text is the last resort and exists only when a satellite assembly
            // was loaded.
            if (_updateMessageResourceManager == null)
            {
                return null;
            }

            return _updateMessageResourceManager.GetString(name);
        }

        public static string Get(string stringId, params object[] args)
        {
            // Without arguments the text is returned unformatted, so literal braces in it need no
            // escaping.
            if (args == null || args.Length == 0)
            {
                return Get(stringId);
            }

            // Formatting uses the current culture, which SetLanguage may have changed.
            return string.Format(CultureInfo.CurrentCulture, Get(stringId), args);
        }

        public static string ProductName(SupportedProduct product)
        {
            switch (product)
            {
                case SupportedProduct.POS:
                    return Strings.Get("ProductNamePos");
                case SupportedProduct.OnlineBackup:
                    return Strings.Get("ProductNameOnlineBackup");
                case SupportedProduct.UpgradeService:
                    return Strings.Get("ProductNameUpgradeService");
                // Any product value not listed above, not only Unknown, gets the unknown product
                // name.
                default: // Unknown
                    return Strings.Get("ProductNameUnknown");
            }
        }
    }
}
