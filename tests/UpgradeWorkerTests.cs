/*
 * Tests two upgrade-service parts, ProductUpgrader and LogCleaner, with no real processes or log
 * deletion. The ProductUpgrader tests reset both package folders on disk and swap process creation
 * for a mock that records each ProcessStartInfo. That lets each test read back the installer and
 * arguments chosen for a package name. The LogCleaner test drives a mocked file system and a
 * mocked clock, whose state it changes between runs to check how many dated logs each run deletes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ixdevia.Enterprise.OnlinePatch;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService;
using Moq;
using Xunit;

namespace UpgradeSystem.Tests
{
    /// <summary>
    /// The worker's installer choice from the downloaded package in PendingUpgrades.
    /// </summary>
    [Collection("SQL Server")]
    public class ProductUpgraderTests : IDisposable
    {
        private readonly Mock<IProcessController> _controller = new Mock<IProcessController>();
        /// <summary>
        /// Holds every start info in creation order: Prepare reads the last one, and the
        /// self-extractor check reads the one before it.
        /// </summary>
        private readonly List<ProcessStartInfo> _created = new List<ProcessStartInfo>();
        /// <summary>
        /// Quoted path of the shared install log, which every expected argument string is built
        /// from.
        /// </summary>
        private readonly string _log = "\"" + Path.Combine(Constants.LogsPath, "PatchInstall.log") + "\"";

        public ProductUpgraderTests()
        {
            // Each test starts from empty folders, so packages or extracted installers left by an
            // earlier test cannot sway the installer choice.
            foreach (var folder in new[] { Constants.PendingUpgradePath, Constants.TempExtractPath })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }
            // No real process is started: Create hands back a mock whose StartInfo echoes what was
            // passed in.
            _controller.Setup(c => c.Create(It.IsAny<ProcessStartInfo>())).Returns((ProcessStartInfo s) =>
            {
                _created.Add(s);
                var process = new Mock<IProcess>();
                process.Setup(p => p.StartInfo).Returns(s);
                return process.Object;
            });
        }

        /// <summary>
        /// Writes an empty package file, since only its name and existence matter. It fails the
        /// test at once if PrepareUpgrade returns false.
        /// </summary>
        private ProcessStartInfo Prepare(string package, string arguments, string serial)
        {
            File.WriteAllText(Path.Combine(Constants.PendingUpgradePath, package), "");
            Assert.True(new ProductUpgrader(new FileSystem(), new Clock(), _controller.Object).PrepareUpgrade(SupportedProduct.POS, package, arguments, serial));
            return _created.Last();
        }

        [Fact]
        public void TheInstallerAndItsArgumentsFollowThePackage()
        {
            var msp = Prepare("POS.msp", "/qn", "1234");
            Assert.Equal("msiexec.exe", msp.FileName);
            // An .msp goes to msiexec as /p "<path>" followed by the caller's /qn, the verbose log
            // and the serial as P_SERIALNUMBER="1234".
            Assert.Equal("/p \"" + Path.Combine(Constants.PendingUpgradePath, "POS.msp") + "\" /qn /l*v " + _log + " P_SERIALNUMBER=\"1234\"", msp.Arguments);

            // Without a serial, POS gets the minor-upgrade arguments; a /V option's inner text is
            // what msiexec gets.
            var msi = Prepare("POS.msi", "", null).Arguments;
            Assert.StartsWith("/i \"", msi);
            Assert.Contains("REINSTALL=ALL REINSTALLMODE=vomus /norestart /qn /l*v " + _log, msi);
            var setup = Prepare("setup.exe", "/S /V\"/qn /l* other.log\"", null);
            Assert.Equal(Path.Combine(Constants.PendingUpgradePath, "setup.exe"), setup.FileName);
            Assert.StartsWith("/S /V\"", setup.Arguments);
            // Inside the quoted /V option, the /l* option names the shared log with its quotes
            // escaped as \".
            Assert.Contains("/qn /l* " + _log.Replace("\"", "\\\""), setup.Arguments);
            // Even with empty caller arguments an .exe installer gets the /S /V prefix.
            Assert.Equal("/S /V", Prepare("update.exe", "", "1").Arguments.Substring(0, 5));
            var batch = Prepare("install.bat", "/qn", "1");
            Assert.Equal(Path.Combine(Constants.PendingUpgradePath, "install.bat"), batch.FileName);
            Assert.False(batch.UseShellExecute);

            // A self-extractor is unpacked first; the best installer inside it runs.
            File.WriteAllText(Path.Combine(Constants.TempExtractPath, "Product.msi"), "");
            File.WriteAllText(Path.Combine(Constants.TempExtractPath, "setup.exe"), "");
            // The files above are staged first because the mocked extractor unpacks nothing. This
            // versioned .exe name starts two processes: the extractor, then the installer.
            var extracted = Prepare("POS-7.31.12.5.exe", "", "1");
            Assert.Equal("-y -ao -o\"" + Constants.TempExtractPath + "\"", _created[_created.Count - 2].Arguments);
            // With both Product.msi and setup.exe extracted, setup.exe is the one run.
            Assert.Equal(Path.Combine(Constants.TempExtractPath, "setup.exe"), extracted.FileName);
        }

        [Fact]
        public void AMissingPackageIsRefusedAndAnAbortWaitsOnTheSetup()
        {
            Assert.False(new ProductUpgrader(new FileSystem(), new Clock(), _controller.Object).PrepareUpgrade(SupportedProduct.POS, "POS-missing.msp", "", "1"));
            // A refused package starts no process at all.
            Assert.Empty(_created);

            // An abort that finds no child to kill waits between its looks instead of spinning.
            File.WriteAllText(Path.Combine(Constants.PendingUpgradePath, "POS.msp"), "");
            var setup = new Mock<IProcess>();
            // Two false looks then true: each false look should cost one WaitForExit, so exactly
            // two waits are expected.
            setup.SetupSequence(p => p.HasExited).Returns(false).Returns(false).Returns(true);
            _controller.Setup(c => c.Create(It.IsAny<ProcessStartInfo>())).Returns(setup.Object);
            _controller.Setup(c => c.GetChildren(setup.Object)).Returns(new IProcess[0]);
            var upgrader = new ProductUpgrader(new FileSystem(), new Clock(), _controller.Object);
            Assert.True(upgrader.PrepareUpgrade(SupportedProduct.POS, "POS.msp", "", "1"));
            upgrader.Abort();
            setup.Verify(p => p.WaitForExit(It.IsAny<int>()), Times.Exactly(2));
        }

        /// <summary>
        /// Only the extract folder is removed here. PendingUpgradePath is emptied again by the next
        /// test's constructor.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(Constants.TempExtractPath, true);
        }
    }

    public class LogCleanerTests
    {
        [Fact]
        public void OldDatedLogsGoWithinTheRunMaximumAndAboveTheKeptMinimum()
        {
            var now = new DateTime(2026, 12, 18, 10, 0, 0);
            var clock = new Mock<IClock>();
            // The lambda reads now on each call, so changing the local variable later moves the
            // clock.
            clock.Setup(c => c.LocalNow).Returns(() => now);
            // 55 logs older than three months, 5 recent ones.
            var files = Enumerable.Range(0, 55).Select(i => new DateTime(2026, 1, 1).AddDays(i))
                .Concat(Enumerable.Range(1, 5).Select(i => new DateTime(2026, 12, i)))
                .Select(d => Path.Combine(Constants.LogsPath, "UpgradeService.log." + d.ToString("yyyy-MM-dd"))).ToList();
            var deleted = new List<string>();
            var disk = new Mock<IFileSystem>();
            disk.Setup(d => d.DirectoryExists(Constants.LogsPath)).Returns(true);
            // Deleted files drop out of later listings, so each run sees what earlier runs left.
            disk.Setup(d => d.DirectoryGetFiles(Constants.LogsPath, It.IsAny<string>())).Returns((string path, string pattern) =>
                pattern == "UpgradeService.log.*" ? files.Except(deleted).ToArray() : new string[0]);
            disk.Setup(d => d.FileDelete(It.IsAny<string>())).Callback((string file) => deleted.Add(file));
            var cleaner = new LogCleaner(disk.Object, clock.Object);

            cleaner.CleanUpLogs();
            // Sixty logs are listed, and the first run deletes only the twenty oldest.
            Assert.Equal(files.Take(20), deleted);
            cleaner.CleanUpLogs();
            // A second run at the same clock time deletes nothing more.
            Assert.Equal(20, deleted.Count);

            // An hour later the next run stops where thirty logs are left, however old.
            now = now.AddHours(1);
            cleaner.CleanUpLogs();
            // Ten more go, leaving thirty of the sixty even though twenty-five old logs remain.
            Assert.Equal(files.Take(30), deleted);
        }
    }
}
