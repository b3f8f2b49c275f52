/*
 * Immutable records for cloud backup summaries and for the requests and response used to list
 * backups and mark an upload complete.
 */
namespace Wellalia.Licensing;

public sealed record WellaliaCloudBackupSummary(
    string BackupId,
    string ProductCode,
    string AppVersion,
    IReadOnlyList<string> AcademicYears,
    long SizeBytes,
    DateTime CreatedOnUtc,
    DateTime? CompletedOnUtc,
    DateTime? LastRestoredOnUtc,
    string Status,
    bool IsProtected);

public sealed record WellaliaCloudBackupListRequest(
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    DateTime RequestedOnUtc,
    string Nonce);

/// <summary>
/// Adds the backup ID, the encrypted payload's size and SHA-256 hash, and the unencrypted size.
/// </summary>
public sealed record WellaliaCloudBackupCompleteRequest(
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    string BackupId,
    long CiphertextSizeBytes,
    string CiphertextSha256,
    long PlaintextSizeBytes,
    DateTime RequestedOnUtc,
    string Nonce);

/// <summary>
/// Backup is nullable, so a response may carry no summary.
/// </summary>
public sealed record WellaliaCloudBackupCompleteResponse(
    bool IsCompleted,
    string Message,
    WellaliaCloudBackupSummary? Backup);
