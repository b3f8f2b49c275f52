namespace Madrasati.Services.Backup;

public interface ICloudBackupService
{
    Task<CloudBackupListResult> ListAsync(CancellationToken cancellationToken = default);

    Task<CloudBackupOperationResult> UploadAsync(
        IProgress<CloudBackupProgress>? progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Progress and reload default to null here, while UploadAsync requires its progress argument
    /// to be passed, even as null.
    /// </summary>
    Task<CloudBackupOperationResult> RestoreAsync(
        string backupId,
        TimeSpan pushProgramTimeout,
        IProgress<CloudBackupProgress>? progress = null,
        Func<Task>? reload = null,
        CancellationToken cancellationToken = default);

    Task<CloudBackupOperationResult> DeleteAsync(
        string backupId,
        CancellationToken cancellationToken = default);

    Task<CloudBackupOperationResult> SetProtectedAsync(
        string backupId,
        bool isProtected,
        CancellationToken cancellationToken = default);

    Task<int> PruneAsync(int retentionCount, CancellationToken cancellationToken = default);
}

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

public sealed record CloudBackupOperationResult(
    bool Success,
    string Message,
    bool RequiresRestart = false,
    CloudBackupItem? Backup = null);

/// <summary>
/// TotalBytes may be null; compute a fraction only when it is above zero, e.g. 512 of 2048 bytes is
/// 0.25.
/// </summary>
public sealed record CloudBackupProgress(
    string Stage,
    long BytesProcessed = 0,
    long? TotalBytes = null);
