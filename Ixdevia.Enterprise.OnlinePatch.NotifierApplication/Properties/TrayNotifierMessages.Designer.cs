namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Properties
{
    /// <summary>
    /// The notifier's built-in (English) strings, from TrayNotifierMessages.resx.
    /// </summary>
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class TrayNotifierMessages
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal TrayNotifierMessages()
        {
        }

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Properties.TrayNotifierMessages", typeof(TrayNotifierMessages).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string AdvancedSetting
        {
            get
            {
                return ResourceManager.GetString("AdvancedSetting", resourceCulture);
            }
        }

        internal static string AutoTerminalRollout
        {
            get
            {
                return ResourceManager.GetString("AutoTerminalRollout", resourceCulture);
            }
        }

        internal static string Cancel
        {
            get
            {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }

        internal static string CheckNow
        {
            get
            {
                return ResourceManager.GetString("CheckNow", resourceCulture);
            }
        }

        internal static string CheckOnly
        {
            get
            {
                return ResourceManager.GetString("CheckOnly", resourceCulture);
            }
        }

        internal static string Download
        {
            get
            {
                return ResourceManager.GetString("Download", resourceCulture);
            }
        }

        internal static string DownloadOnly
        {
            get
            {
                return ResourceManager.GetString("DownloadOnly", resourceCulture);
            }
        }

        internal static string Install
        {
            get
            {
                return ResourceManager.GetString("Install", resourceCulture);
            }
        }

        internal static string NoCheck
        {
            get
            {
                return ResourceManager.GetString("NoCheck", resourceCulture);
            }
        }

        internal static string Ok
        {
            get
            {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }

        internal static string POS
        {
            get
            {
                return ResourceManager.GetString("POS", resourceCulture);
            }
        }

        internal static string RemindAfter
        {
            get
            {
                return ResourceManager.GetString("RemindAfter", resourceCulture);
            }
        }

        internal static string Rollout
        {
            get
            {
                return ResourceManager.GetString("Rollout", resourceCulture);
            }
        }

        internal static string StartDownloading
        {
            get
            {
                return ResourceManager.GetString("StartDownloading", resourceCulture);
            }
        }
    }
}
