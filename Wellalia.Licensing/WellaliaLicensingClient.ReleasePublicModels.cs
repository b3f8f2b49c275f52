namespace Wellalia.Licensing
{
    /// <summary>
    /// Response returned after asking the server to check for an available release update.
    /// </summary>
    public sealed record WellaliaReleaseCheckResponse(
        bool UpdateAvailable,
        string Message,
        WellaliaReleaseManifest? Release,
        IReadOnlyDictionary<string, string> Metadata);

    /// <summary>
    /// Result of downloading and verifying a release payload.
    /// </summary>
    public sealed record WellaliaReleaseDownloadResult(
        bool IsDownloaded,
        string Message,
        string? FilePath,
        string? Sha256);

    /// <summary>
    /// Progress reported while a release payload is being downloaded.
    /// </summary>
    public sealed record WellaliaReleaseDownloadProgress(
        string Stage,
        long BytesReceived,
        long? TotalBytes,
        string FileName);
}
