/*
 * Immutable records carry the result of an update check, the outcome of a download attempt, and
 * progress snapshots reported while downloading.
 */
namespace Madrasati.Services.Licensing;

/// <summary>
/// Result of checking whether a newer desktop update is available.
/// </summary>
public sealed record SoftwareUpdateCheckResult(
    bool UpdateAvailable,
    string Message,
    string? Version,
    string? Title,
    string? ReleaseNotes,
    string? FileName,
    string? Channel,
    bool IsMandatory,
    DateTime PublishedOnUtc,
    long FileSize,
    string? Sha256,
    string? DownloadUrl,
    string? ReleaseId,
    string ManifestSignature = "",
    string? ReleaseNotesEnglish = null,
    string? ReleaseNotesFrench = null,
    string? ReleaseNotesArabic = null);

/// <summary>
/// Outcome of a download attempt; the file path, version and hash are nullable and may be absent.
/// </summary>
public sealed record SoftwareUpdateDownloadResult(
    bool IsDownloaded,
    string Message,
    string? FilePath,
    string? Version,
    string? Sha256);

/// <summary>
/// Progress snapshot, with Stage as free text; TotalBytes is nullable, so a snapshot can be made
/// when the total size is unknown.
/// </summary>
public sealed record SoftwareUpdateDownloadProgress(
    string Stage,
    long BytesReceived,
    long? TotalBytes,
    string FileName);
