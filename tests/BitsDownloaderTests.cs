/*
 * Tests a downloader against a loopback http server that serves a temporary folder. The server can
 * be held back mid-transfer, so a test can pause, resume or cancel a download. Each test class
 * instance builds its own folder, server and downloader. Tests then poll job status with WaitFor
 * and check the destination file, the checksum and the job information file. Dispose tears down
 * the downloader, then the server, then the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.BITS;
using Ixdevia.Enterprise.OnlinePatch.Log;
using Xunit;

namespace UpgradeSystem.Tests
{
    /// <summary>
    /// Serves the files of a folder over http on loopback; a request can be held back to keep a
    /// download in progress.
    /// </summary>
    public sealed class LoopbackFileServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        /// <summary>
        /// Starts set so downloads run freely; after Reset, every chunk write waits here until Set.
        /// </summary>
        public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);

        public LoopbackFileServer(string folder)
        {
            _folder = folder;
            Port = MonoProgram.FreePort();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            // The background thread does not keep the process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        /// <summary>
        /// GetContext throws once the listener is closed, which ends this loop. Each request is
        /// answered on the thread pool, so a request held at Gate does not block later requests.
        /// </summary>
        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                // The leading slash is trimmed because Path.Combine would treat a rooted second
                // part as absolute and drop the folder.
                var path = Path.Combine(_folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (!File.Exists(path))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                var bytes = File.ReadAllBytes(path);
                var offset = 0;
                // Only the open form "bytes=N-" is read: Substring(6) skips "bytes=" and TrimEnd
                // drops the dash. For example, "bytes=4096-" on the 307200-byte file gives offset
                // 4096, Content-Range "bytes 4096-307199/307200" and a length of 303104.
                var range = context.Request.Headers["Range"];
                if (range != null)
                {
                    offset = int.Parse(range.Substring(6).TrimEnd('-'));
                    context.Response.StatusCode = 206;
                    context.Response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", offset, bytes.Length - 1, bytes.Length));
                }
                context.Response.ContentLength64 = bytes.Length - offset;
                var output = context.Response.OutputStream;
                // The body goes out in 4096-byte chunks, waiting at Gate before each one, so a
                // reset gate stops the transfer between chunks.
                for (var i = offset; i < bytes.Length; i += 4096)
                {
                    Gate.Wait();
                    output.Write(bytes, i, Math.Min(4096, bytes.Length - i));
                }
                context.Response.Close();
            }
            catch (Exception)
            {
                // Any failure, such as the client dropping the connection mid-write, aborts the
                // response instead of closing it.
                context.Response.Abort();
            }
        }

        public void Dispose()
        {
            // The gate is set before closing, so workers blocked in Gate.Wait can go on and then
            // finish or fail into Abort.
            Gate.Set();
            _listener.Close();
        }
    }

    public class BitsDownloaderTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid-named folder keeps each test instance apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "bits-test-" + Guid.NewGuid().ToString("N"));
        private readonly string _served;
        private readonly string _target;
        private readonly LoopbackFileServer _server;
        private readonly BitsDownloader _downloader;
        private readonly string _checksum;

        public BitsDownloaderTests()
        {
            // This sets a static, so the assignment affects every downloader in the process.
            Ixdevia.Enterprise.OnlinePatch.BITS.Logger.TracerFactoryFunc = OnlinePatchTrace.BitsFactory;
            _served = Directory.CreateDirectory(Path.Combine(_folder, "served")).FullName;
            _target = Directory.CreateDirectory(Path.Combine(_folder, "PendingUpgrades")).FullName;
            // The seed is fixed so the 307200 bytes are the same on every run; that is 75 chunks
            // of 4096.
            var content = new byte[300 * 1024];
            new Random(7).NextBytes(content);
            File.WriteAllBytes(Path.Combine(_served, "patch.msp"), content);
            using (var sha = SHA256.Create())
            {
                // The expected checksum is the Base64 SHA-256 of the served content.
                _checksum = Convert.ToBase64String(sha.ComputeHash(content));
            }
            _server = new LoopbackFileServer(_served);
            // Job information is persisted to this XML file, which a second downloader reloads in
            // the pause test.
            _downloader = new BitsDownloader(new FileSystem(), Path.Combine(_folder, "BitsJobInformation.xml"));
        }

        private string Url(string name)
        {
            return "http://127.0.0.1:" + _server.Port + "/" + name;
        }

        /// <summary>
        /// Polls every 50 ms for up to 20 s, then asserts, so a timeout fails and reports the
        /// actual status.
        /// </summary>
        private static void WaitFor(IBitsDownloadJob job, DownloadStatus status)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (job.DownloadStatus != status && DateTime.UtcNow < until)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(status, job.DownloadStatus);
        }

        [Fact]
        public void DownloadEndsAtTheDestinationWithItsChecksumVerified()
        {
            var progress = 0;
            _downloader.ProgressUpdated += (s, e) => Interlocked.Increment(ref progress);
            var job = _downloader.CreateDownload(Path.Combine(_target, "patch.msp"), Url("patch.msp"), _checksum, 7);

            WaitFor(job, DownloadStatus.Downloaded);
            Assert.Equal(300 * 1024, new FileInfo(job.DestinationPath).Length);
            Assert.True(_downloader.VerifyChecksum(new FileSystem(), job));
            Assert.True(progress > 0);
            Assert.Contains(job.Guid.ToString(), File.ReadAllText(Path.Combine(_folder, "BitsJobInformation.xml")));
        }

        [Fact]
        public void PauseResumeAndCancelActOnTheTransfer()
        {
            // The gate is closed first so the transfer cannot complete before Pause takes effect.
            _server.Gate.Reset();
            var job = _downloader.CreateDownload(Path.Combine(_target, "patch.msp"), Url("patch.msp"), _checksum, 7);
            job.Pause();
            WaitFor(job, DownloadStatus.Paused);
            _server.Gate.Set();
            // With the gate open, 1.5 s without progress shows the paused job really holds its
            // transfer.
            Thread.Sleep(1500);
            Assert.Equal(DownloadStatus.Paused, job.DownloadStatus);
            Assert.False(File.Exists(job.DestinationPath));

            job.Resume();
            WaitFor(job, DownloadStatus.Downloaded);
            Assert.True(_downloader.VerifyChecksum(new FileSystem(), job));

            // A cancelled job must leave neither a BIT*.tmp file nor the destination file in the
            // target folder.
            _server.Gate.Reset();
            var second = _downloader.CreateDownload(Path.Combine(_target, "second.msp"), Url("patch.msp"), _checksum, 7);
            second.Cancel();
            WaitFor(second, DownloadStatus.Cancelled);
            _server.Gate.Set();
            Thread.Sleep(500);
            Assert.Empty(Directory.GetFiles(_target, "BIT*.tmp"));
            Assert.False(File.Exists(second.DestinationPath));

            _server.Gate.Reset();
            var held = _downloader.CreateDownload(Path.Combine(_target, "held.msp"), Url("patch.msp"), _checksum, 7);
            // The first downloader is disposed while the held job is still in progress. A new
            // instance then reads the same XML file and must find and cancel that job by its Guid.
            _downloader.Dispose();
            using (var restarted = new BitsDownloader(new FileSystem(), Path.Combine(_folder, "BitsJobInformation.xml")))
            {
                var loaded = restarted.GetJobById(held.Guid);
                loaded.Cancel();
                WaitFor(loaded, DownloadStatus.Cancelled);
            }
        }

        [Fact]
        public void MissingFileEndsInErrorAndAWrongChecksumIsRefused()
        {
            var missing = _downloader.CreateDownload(Path.Combine(_target, "missing.msp"), Url("missing.msp"), _checksum, 7);
            WaitFor(missing, DownloadStatus.Error);
            Assert.False(File.Exists(missing.DestinationPath));

            // "AAAA" cannot match, so the download completes but verification fails and the
            // destination file is gone.
            var wrong = _downloader.CreateDownload(Path.Combine(_target, "wrong.msp"), Url("patch.msp"), "AAAA", 7);
            WaitFor(wrong, DownloadStatus.Downloaded);
            Assert.False(_downloader.VerifyChecksum(new FileSystem(), wrong));
            Assert.False(File.Exists(wrong.DestinationPath));
        }

        public void Dispose()
        {
            // The server is disposed after the downloader; disposing it opens the gate. The folder
            // is deleted last, recursively.
            _downloader.Dispose();
            _server.Dispose();
            Directory.Delete(_folder, true);
        }
    }
}
