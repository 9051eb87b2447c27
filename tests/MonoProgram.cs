using System;
using System.Diagnostics;
using System.IO;

namespace UpgradeSystem.Tests
{
    /// <summary>
    /// Starts one of the built programs under mono from the test's output folder (sharing the test
    /// process's registry) and collects what it prints.
    /// </summary>
    public static class MonoProgram
    {
        /// <summary>
        /// The POS install folder that the programs read from the registry at start-up.
        /// </summary>
        public static void SeedInstallFolder()
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Ixdevia.Enterprise.OnlinePatch.RegistryKeys.RegistryDirectoriesKeyPath))
            {
                key.SetValue("Short Cuts", Path.Combine(Path.GetTempPath(), "pos-install", "POS"));
            }
        }

        /// <summary>
        /// With inTerminal the program gets a terminal of its own (through script), as a user's
        /// console would give it; keys written to standard input reach it as key presses.
        /// </summary>
        public static Process Start(string exe, string arguments, bool inTerminal = false)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            var command = "mono \"" + path + "\" " + arguments;
            var start = new ProcessStartInfo(inTerminal ? "script" : "mono", inTerminal ? "-qec '" + command + "' /dev/null" : command.Substring(5))
            {
                WorkingDirectory = Path.GetDirectoryName(path),
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            return Process.Start(start);
        }

        public static int Run(string exe, string arguments, out string output)
        {
            using (var process = Start(exe, arguments))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
