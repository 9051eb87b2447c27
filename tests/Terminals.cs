using System;
using System.Diagnostics;
using System.IO;

namespace UpgradeSystem.Tests
{
    /// <summary>
    /// Two terminals on this machine, as the README's "A client terminal" runs them: network
    /// namespaces joined by a veth pair, each with a host name, a /usr/share/Ixdevia Software and a
    /// Mono registry of its own (as root, which CI is).
    /// </summary>
    public sealed class Terminals : IDisposable
    {
        public const string Server = "olp-server";
        public const string Client = "olp-client";
        private const string Patch = "POS-7.31.12.5.msp";

        public Terminals()
        {
            Dispose();
            Shell("ip netns add olp-server; ip netns add olp-client\n"
                + "ip link add veth-olps netns olp-server type veth peer name veth-olpc netns olp-client\n"
                + "ip -n olp-server addr add 10.78.0.1/24 dev veth-olps; ip -n olp-server link set veth-olps up; ip -n olp-server link set lo up\n"
                + "ip -n olp-client addr add 10.78.0.2/24 dev veth-olpc; ip -n olp-client link set veth-olpc up; ip -n olp-client link set lo up\n"
                + "for ns in olp-server olp-client; do mkdir -p /etc/netns/$ns /tmp/$ns/share/Logs /tmp/$ns/registry\n"
                + "  printf '127.0.0.1 localhost update.vendor.example\\n10.78.0.1 olp-server\\n10.78.0.2 olp-client\\n' > /etc/netns/$ns/hosts; done");
        }

        public static string Folder(string terminal, string path)
        {
            return Path.Combine("/tmp", terminal, "share", path);
        }

        public static string Log(string terminal)
        {
            var path = Folder(terminal, "Logs/UpgradeService.log");
            return File.Exists(path) ? MonoProgram.ReadLog(path) : "";
        }

        private static void Shell(string script)
        {
            using (var shell = Process.Start(new ProcessStartInfo("sh", "-c '" + script.Replace("'", "'\\''") + "'") { UseShellExecute = false }))
                shell.WaitForExit();
        }

        /// <summary>
        /// Runs a command as the terminal (its namespace, host name, share and registry) and
        /// returns at once.
        /// </summary>
        public static Process Run(string terminal, string command)
        {
            var script = Path.Combine("/tmp", terminal, "run-" + Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(script, "hostname " + terminal + "\nmount --bind /tmp/" + terminal + "/share '/usr/share/Ixdevia Software'\n"
                + "export MONO_REGISTRY_PATH=/tmp/" + terminal + "/registry MONO_THREADS_PER_CPU=" + MonoProgram.ThreadsPerCpu + "\ncd '" + AppDomain.CurrentDomain.BaseDirectory + "'\n" + command + "\n");
            return Process.Start(new ProcessStartInfo("ip", "netns exec " + terminal + " unshare -u -m sh " + script)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
        }

        /// <summary>
        /// The registry a POS install leaves: the network status, and the database server with the
        /// stand-in's sa login.
        /// </summary>
        public static void Seed(string terminal, int networkStatus, string databaseServer)
        {
            CSharp(terminal, "seed", "using Microsoft.Win32; using Ixdevia.Enterprise.OnlinePatch; using UpgradeSystem.Tests;\n"
                + "MonoProgram.SeedInstall();\n"
                + "using (var k = Registry.LocalMachine.CreateSubKey(RegistryKeys.RegistryGeneralKeyPath)) k.SetValue(\"Network Status\", " + networkStatus + ");\n"
                + "using (var k = Registry.LocalMachine.CreateSubKey(RegistryKeys.RegistryDatabaseKeyPath)) { k.SetValue(\"LiveData\", \"Main\"); SqlServerFixture.UseSaLogin(k); }\n"
                + "using (var k = Registry.LocalMachine.CreateSubKey(RegistryKeys.RegistryDatabaseKeyPath + \"\\\\Main\")) { k.SetValue(\"Server\", \"" + databaseServer + "\"); k.SetValue(\"Database\", \"POS\"); }\n");
        }

        /// <summary>
        /// Runs C# statements as the terminal (csharp), with the shared library and the tests'
        /// helpers at hand.
        /// </summary>
        private static void CSharp(string terminal, string name, string code)
        {
            var script = Path.Combine("/tmp", terminal, name + ".cs");
            File.WriteAllText(script, code);
            using (var csharp = Run(terminal, "csharp -r:Ixdevia.Enterprise.OnlinePatch.dll -r:UpgradeSystem.Tests.dll " + script))
                csharp.WaitForExit();
        }

        /// <summary>
        /// The SQL Server stand-in on the terminal; its host name is the seeded upgrade master.
        /// </summary>
        public static void StartDatabase(string terminal)
        {
            var dll = Path.Combine(MonoProgram.RepositoryRoot(), "stubs", "SqlServer", "bin", "Debug", "SqlServerStandIn.dll");
            Run(terminal, "exec dotnet '" + dll + "' 1433 /tmp/" + terminal + "/pos.db").StandardOutput.ReadLine();
        }

        /// <summary>
        /// What a POS installer leaves: Ixdevia.exe of the given version, here in a POS folder of
        /// the terminal's own that the registry's Short Cuts names.
        /// </summary>
        public static void InstallPos(string terminal, string version)
        {
            var folder = Path.Combine("/tmp", terminal, "pos");
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "/Ixdevia.cs", "[assembly: System.Reflection.AssemblyInformationalVersion(\"" + version + "\")] class Ixdevia { static void Main() { } }");
            using (var mcs = Run(terminal, "mcs -out:" + folder + "/Ixdevia.exe " + folder + "/Ixdevia.cs"))
                mcs.WaitForExit();
            CSharp(terminal, "folder", "using Microsoft.Win32; using Ixdevia.Enterprise.OnlinePatch;\n"
                + "using (var k = Registry.LocalMachine.CreateSubKey(RegistryKeys.RegistryDirectoriesKeyPath)) k.SetValue(\"Short Cuts\", \"" + folder + "\");\n");
        }

        /// <summary>
        /// A SystemSettings value, written by the terminal's own DatabaseHelper.
        /// </summary>
        public static void WriteSetting(string terminal, string key, string value)
        {
            CSharp(terminal, "setting", "using Ixdevia.Enterprise.OnlinePatch; using Ixdevia.Enterprise.OnlinePatch.Abstraction;\n"
                + "new DatabaseHelper(new OlpRegistry(new FileSystem()), new OlpEnvironment(), new Clock()).Write(\"" + key + "\", \"" + value + "\");\n");
        }

        /// <summary>
        /// The online service stand-in on the terminal, on a copy of its data; Mono trusts its
        /// certificate.
        /// </summary>
        public static string StartOnlineService(string terminal)
        {
            var root = MonoProgram.RepositoryRoot();
            var data = Path.Combine("/tmp", terminal, "ols");
            Shell("cp -r '" + Path.Combine(root, "stubs", "OnlineUpgradeService", "data") + "' " + data);
            Run(terminal, "exec dotnet '" + Path.Combine(root, "stubs", "OnlineUpgradeService", "bin", "Debug", "OnlineUpgradeServiceStandIn.dll")
                + "' " + data + " 443 update.vendor.example").StandardOutput.ReadLine();
            Shell("cert-sync --quiet " + data + "/standin.crt");
            return data;
        }

        /// <summary>
        /// The state that a finished install of the POS patch leaves (its package in
        /// PendingUpgrades): the service finishes it at its start and rolls it out.
        /// </summary>
        public static void SeedFinishedInstall(string terminal, string patchFolder)
        {
            SeedDownloadedPatch(terminal, patchFolder, "<ServiceStatus>UpgradeInProgress</ServiceStatus>", "<InstallationInProgress>true</InstallationInProgress>");
        }

        /// <summary>
        /// The downloaded POS patch (its package in PendingUpgrades) with more of the
        /// configuration's and the product's elements; no check on the schedule.
        /// </summary>
        public static void SeedDownloadedPatch(string terminal, string patchFolder, string configuration, string product)
        {
            Directory.CreateDirectory(Folder(terminal, "OnlinePatch/PendingUpgrades"));
            File.Copy(Path.Combine(patchFolder, Patch), Folder(terminal, "OnlinePatch/PendingUpgrades/" + Patch), true);
            File.WriteAllText(Folder(terminal, "OnlinePatch/Configuration.xml"), "<Configuration><NeverCheckUpgrade>true</NeverCheckUpgrade>"
                + configuration + DownloadedPatch(product) + "</Configuration>");
        }

        /// <summary>
        /// The configuration's details of the downloaded POS patch, with more of the product's
        /// elements.
        /// </summary>
        public static string DownloadedPatch(string product)
        {
            return "<ProductDetails><POS><DownloadedVersion><ProductVersion>7.31.12.5</ProductVersion>"
                + "<PackageFileName>" + Patch + "</PackageFileName><PackageFileLocation>https://update.vendor.example/patches/" + Patch + "</PackageFileLocation>"
                + "<PatchDetailsId>501</PatchDetailsId><PatchType>Full</PatchType><PatchStatus>Normal</PatchStatus>"
                + "<FileChecksum>tYuhty1Z9Yq3YSijGcNWMMW9g8iGoBS7TEkQsKevGqE=</FileChecksum></DownloadedVersion>"
                + product + "</POS></ProductDetails>";
        }

        public static void StartService(string terminal)
        {
            Run(terminal, "mono-service -l:/tmp/" + terminal + "/service.lock UpgradeService.exe").WaitForExit();
        }

        public static void StopService(string terminal)
        {
            Shell("kill -TERM $(cat /tmp/" + terminal + "/service.lock); for i in $(seq 150); do [ -e /tmp/" + terminal + "/service.lock ] || break; sleep 0.2; done");
        }

        /// <summary>
        /// Ends the terminal's service at once, as the upgrade worker's hand-over stops it.
        /// </summary>
        public static void KillService(string terminal)
        {
            Shell("kill -9 $(cat /tmp/" + terminal + "/service.lock); rm /tmp/" + terminal + "/service.lock");
        }

        public void Dispose()
        {
            Shell("for ns in olp-server olp-client; do ip netns pids $ns 2>/dev/null | xargs -r kill -9; ip netns del $ns 2>/dev/null\n"
                + "  rm -rf /etc/netns/$ns /tmp/$ns; done");
        }
    }
}
