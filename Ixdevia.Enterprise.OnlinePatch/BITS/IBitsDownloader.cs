using System;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;

namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
    public interface IBitsDownloader : IDisposable
    {
        event EventHandler<EventArgs> ProgressUpdated;

        IBitsDownloadJob CreateDownload(string destinationPath, string uri, string base64Checksum, int product);
        IBitsDownloadJob GetJobById(Guid id);
        bool VerifyChecksum(IFileSystem disk, IBitsDownloadJob job);
    }

    public interface IBitsDownloadJob : IDisposable
    {
        event EventHandler<EventArgs> StatusChanged;

        DownloadStatus DownloadStatus { get; }
        Guid Guid { get; }
        string DestinationPath { get; }
        string Base64Checksum { get; }
        long DownloadedBytes { get; }
        long TotalBytes { get; }
        int Product { get; }

        void Pause();
        void Resume();
        void Cancel();
    }
}
