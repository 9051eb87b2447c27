/*
 * Reads version numbers of the assembly that contains this code: one from its file version
 * resource, the other from its assembly name.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace Ixdevia.Enterprise.OnlinePatch
{
    /// <summary>
    /// Version utilities
    /// </summary>
    public static class VersionUtil
    {
        public static int GetExeRevision()
        {
            // GetExecutingAssembly returns the assembly containing this method, which is not
            // necessarily the host executable.
            string exeName = Assembly.GetExecutingAssembly().Location;
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(exeName);

            // The file's private part plus 131072 (128 * 1024); for example, a private part of 5
            // returns 131077.
            return fileVersionInfo.FilePrivatePart + 128 * 1024;
        }

        public static Version GetExeVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyName = assembly.GetName();
            return assemblyName.Version;
        }
    }
}
