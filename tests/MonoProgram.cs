using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch;
using Microsoft.Win32;

namespace UpgradeSystem.Tests
{
    /// <summary>
    /// Starts one of the built programs under mono from the test's output folder (sharing the test
    /// process's registry) and collects what it prints.
    /// </summary>
    public static class MonoProgram
    {
        /// <summary>
        /// The repository's root folder, where the stand-ins are built.
        /// </summary>
        public static string RepositoryRoot()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "UpgradeSystem.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            return root;
        }

        /// <summary>
        /// A loopback port that nothing listens on now.
        /// </summary>
        public static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Runs a program that keeps running (a message loop) for a while, checks that it still
        /// runs, stops it, and returns what it wrote to its log in that time.
        /// </summary>
        public static string RunAndReadLog(string exe, string arguments, string logFile, int milliseconds)
        {
            var logPath = Path.Combine(Constants.LogsPath, logFile);
            File.Delete(logPath);
            using (var process = Start(exe, arguments))
            {
                Thread.Sleep(milliseconds);
                Xunit.Assert.False(process.HasExited);
                process.Kill();
                process.WaitForExit();
            }
            return ReadLog(logPath);
        }

        /// <summary>
        /// Waits up to the given seconds for a condition that a running program brings about.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < until)
                Thread.Sleep(500);
            Xunit.Assert.True(condition());
        }

        /// <summary>
        /// A log file as a running program may still be writing it, from the given offset on.
        /// </summary>
        public static string ReadLog(string path, long from = 0)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                stream.Seek(from, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// What the POS installer leaves in the registry: its folder (the README's, whose Data
        /// folder holds the stand-in's database file), the network status (server) and the
        /// installer's status values.
        /// </summary>
        public static void SeedInstall()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryKeys.RegistryDirectoriesKeyPath))
                key.SetValue("Short Cuts", "/var/opt/pos");
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryKeys.RegistryGeneralKeyPath))
                key.SetValue("Network Status", 1);
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryKeys.RegistryInstallerKeyPath))
            {
                key.SetValue("UpgradeStatus", 0);
                key.SetValue("UpgradeProgress", 9);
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
            start.EnvironmentVariables["MONO_THREADS_PER_CPU"] = ThreadsPerCpu;
            return Process.Start(start);
        }

        /// <summary>
        /// Mono's thread pool starts with one worker a CPU, and a WCF host holds one for each open
        /// connection; Mono's HttpWebRequest then waits for a free worker (README, Upgrade service).
        /// </summary>
        public const string ThreadsPerCpu = "8";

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
