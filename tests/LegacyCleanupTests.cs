/*
 * Checks the legacy-install code in two ways. OlpRegistry.FindLegacyInstallations must return,
 * lowercased, the user SIDs under HKEY_USERS whose installer Products key holds the legacy
 * product. LegacyCleanup.exe, run under Mono, must write its unhandled-exception message to its
 * log and exit with code 1.
 */
using System.IO;
using Ixdevia.Enterprise.OnlinePatch;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Microsoft.Win32;
using Xunit;

namespace UpgradeSystem.Tests
{
    public class LegacyCleanupTests
    {
        [Fact]
        public void LegacyInstallsAreFoundPerUserInTheRegistry()
        {
            // One SID gets the product key, with a Version value, and a second gets only a bare
            // key. The result must hold the first, lowercased, and not the second. Both trees are
            // deleted in finally.
            const string sid = "S-1-5-21-7000-1001";
            var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            using (var key = users.CreateSubKey(sid + @"\SOFTWARE\Microsoft\Installer\Products\" + Constants.LegacyProductCodeReversed))
            {
                key.SetValue("Version", 0x01020003);
            }
            users.CreateSubKey("S-1-5-21-7000-1002").Dispose();
            try
            {
                var found = new OlpRegistry(new FileSystem()).FindLegacyInstallations();
                Assert.Contains(sid.ToLowerInvariant(), found);
                Assert.DoesNotContain("s-1-5-21-7000-1002", found);
            }
            finally
            {
                users.DeleteSubKeyTree(sid);
                users.DeleteSubKeyTree("S-1-5-21-7000-1002");
            }
        }

        [Fact]
        public void LegacyCleanupLogsItsRunAndEndsWithItsExitCode()
        {
            var logPath = Path.Combine(Constants.LogsPath, "LegacyCleanup.log");
            // The log is deleted first, so the text asserted below can only come from this run.
            File.Delete(logPath);
            string output;
            // Mono lacks WindowsIdentity.User, so the run ends in the program's error path.
            Assert.Equal(1, MonoProgram.Run("LegacyCleanup.exe", "", out output));
            var log = File.ReadAllText(logPath);
            Assert.Contains("Unhandled exception in LegacyCleanup", log);
        }
    }
}
