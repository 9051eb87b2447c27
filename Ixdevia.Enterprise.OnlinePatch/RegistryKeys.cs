/*
 * Holds registry paths whose root is chosen once, when the type initialises, by
 * NativeMethods.Is64BitProcess. When that flag is true the root goes through the WOW6432Node view.
 * Each subkey path is built by appending to that root.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ixdevia.Enterprise.OnlinePatch
{
    /// <summary>
    /// App Registry Keys\values
    /// </summary>
    public static class RegistryKeys
    {
        public const string LocalMachineNameString = @"(local)";

        /// <summary>
        /// Ixdevia root key
        /// </summary>
        public static readonly string IxdeviaRegistry = NativeMethods.Is64BitProcess
                                                              ? @"SOFTWARE\WOW6432Node\IxdeVia"
                                                              : @"SOFTWARE\IxdeVia";

        /// <summary>
        /// RegistryKey paths of POS root
        /// </summary>
        public static readonly string RegistryGeneralKeyPath = IxdeviaRegistry + @"\General";
        /// <summary>
        /// These paths are concatenated with IxdeviaRegistry during type initialisation, so they
        /// always use the root chosen there.
        /// </summary>
        public static readonly string RegistryDirectoriesKeyPath = IxdeviaRegistry + @"\Directories";
        public static readonly string RegistryDatabaseKeyPath = IxdeviaRegistry + @"\Database";
        public static readonly string RegistryInstallerKeyPath = IxdeviaRegistry + @"\Installer";
        /// <summary>
        /// This resolves to the same string as RegistryDatabaseKeyPath, so both names open one key.
        /// </summary>
        public static readonly string RegistryDatabaseCredentialsKeyPath = IxdeviaRegistry + @"\Database";
    }
}
