using System;
using System.IO;
using Xunit;

namespace UpgradeSystem.Tests
{
    [Collection("SQL Server")]
    public class ClientTerminalTests : IDisposable
    {
        private readonly Terminals _terminals = new Terminals();
        private readonly string _patches = Path.Combine(MonoProgram.RepositoryRoot(), "stubs", "OnlineUpgradeService", "data", "patches");

        [Fact]
        public void AClientTerminalRegistersAndGetsThePatchTheServerRolledOut()
        {
            Terminals.Seed(Terminals.Server, 1, "(local)");
            Terminals.Seed(Terminals.Client, 2, Terminals.Server);
            Terminals.StartDatabase(Terminals.Server);
            Terminals.SeedFinishedInstall(Terminals.Server, _patches);
            Terminals.StartService(Terminals.Server);
            Terminals.StartService(Terminals.Client);

            // The client keeps the package as downloaded once its checksum is verified.
            Terminals.WaitFor(() => Terminals.Log(Terminals.Client).Contains("DownloadedVersion/ProductVersion to \"7.31.12.5\""), 60);
            Assert.True(File.Exists(Terminals.Folder(Terminals.Client, "OnlinePatch/PendingUpgrades/POS-7.31.12.5.msp")));
            Assert.Contains("Client 10.78.0.2 has registered", Terminals.Log(Terminals.Server));
        }

        public void Dispose()
        {
            _terminals.Dispose();
        }
    }
}
