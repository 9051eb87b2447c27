namespace Ixdevia.Enterprise.OnlinePatch.BITS
{
    /// <summary>
    /// State of a BITS download; persisted as an int in BitsJobInformation.xml.
    /// </summary>
    public enum DownloadStatus
    {
        Downloading,
        Error,
        Paused,
        Cancelled,
        Downloaded,
        TransientError,
        NotFound
    }
}
