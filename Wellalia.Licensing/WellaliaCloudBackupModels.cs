/*
 * Immutable records for listing, downloading and deleting cloud backups; the download and delete
 * requests have identical fields, each pairing a backup id with license and machine codes, a UTC
 * request time and a nonce.
 */
namespace Wellalia.Licensing;

public sealed record WellaliaCloudBackupListResponse(
    bool IsAvailable,
    string Message,
    IReadOnlyList<WellaliaCloudBackupSummary> Backups,
    int RetentionLimit);

public sealed record WellaliaCloudBackupDownloadRequest(
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    string BackupId,
    DateTime RequestedOnUtc,
    string Nonce);

/// <summary>
/// Besides the URL, it carries a base64 data key plus the ciphertext's SHA-256 and byte size; the
/// expiry and the backup summary may be null.
/// </summary>
public sealed record WellaliaCloudBackupDownloadResponse(
    bool IsAvailable,
    string Message,
    string DownloadUrl,
    string DataKeyBase64,
    string CiphertextSha256,
    long CiphertextSizeBytes,
    DateTime? DownloadExpiresOnUtc,
    WellaliaCloudBackupSummary? Backup);

public sealed record WellaliaCloudBackupDeleteRequest(
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    string BackupId,
    DateTime RequestedOnUtc,
    string Nonce);

public sealed record WellaliaCloudBackupDeleteResponse(
    bool IsDeleted,
    string Message);
