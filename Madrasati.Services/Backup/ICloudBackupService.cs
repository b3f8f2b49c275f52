/*
 * Declares the cloud backup contract: reading the licence entitlement, creating, listing,
 * restoring and deleting backups by id, pruning to a retention count, and an automatic create.
 * Every call takes an optional cancellation token, and create and restore can also report
 * progress.
 */
namespace Madrasati.Services.Backup;

public interface ICloudBackupService
{
    Task<CloudBackupEntitlement> GetEntitlementAsync(CancellationToken cancellationToken = default);
    Task<CloudBackupOperationResult> CreateAsync(
        IProgress<CloudBackupProgress>? progress = null,
        CancellationToken cancellationToken = default);
    Task<CloudBackupListResult> ListAsync(CancellationToken cancellationToken = default);
    Task<CloudBackupOperationResult> RestoreAsync(
        string backupId,
        IProgress<CloudBackupProgress>? progress = null,
        CancellationToken cancellationToken = default);
    Task<CloudBackupOperationResult> DeleteAsync(string backupId, CancellationToken cancellationToken = default);

    Task<int> PruneAsync(int retentionCount, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike CreateAsync, the result is nullable, so callers must handle a null result as well as
    /// a failed one.
    /// </summary>
    Task<CloudBackupOperationResult?> CreateAutomaticBackupIfDueAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The licence server's answer on cloud backup, field for field.
/// </summary>
public sealed record CloudBackupEntitlement(
    bool IsResolved,
    string Message,
    string Status,
    bool IsEnabled,
    bool CanCreate,
    bool CanRestore,
    DateTime? ExpiresOnUtc,
    long StorageQuotaBytes,
    long StorageUsedBytes,
    int RetentionLimit);

public sealed record CloudBackupListResult(
    bool IsAvailable,
    string Message,
    IReadOnlyList<CloudBackupItem> Backups);

public sealed record CloudBackupItem(
    string Id,
    string AppVersion,
    IReadOnlyList<string> AcademicYears,
    long SizeBytes,
    DateTime CreatedOnUtc,
    DateTime? LastRestoredOnUtc,
    bool IsProtected);

/// <summary>
/// RequiresRestart and Backup default to false and null, so a plain failure needs only Success and
/// Message.
/// </summary>
public sealed record CloudBackupOperationResult(
    bool Success,
    string Message,
    bool RequiresRestart = false,
    CloudBackupItem? Backup = null);

/// <summary>
/// TotalBytes may be null while BytesProcessed is set, so a percentage can only be computed when
/// the total is known.
/// </summary>
public sealed record CloudBackupProgress(
    string Stage,
    long BytesProcessed = 0,
    long? TotalBytes = null);
