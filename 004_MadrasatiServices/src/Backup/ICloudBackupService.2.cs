namespace Madrasati.Services.Backup;

public interface ICloudBackupService
{
    Task<CloudBackupEntitlement> GetEntitlementAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Create and restore take optional progress reporting and can be cancelled.
    /// </summary>
    Task<CloudBackupOperationResult> CreateAsync(
        IProgress<CloudBackupProgress>? progress = null,
        CancellationToken cancellationToken = default);
    Task<CloudBackupListResult> ListAsync(CancellationToken cancellationToken = default);
    Task<CloudBackupOperationResult> RestoreAsync(
        string backupId,
        IProgress<CloudBackupProgress>? progress = null,
        CancellationToken cancellationToken = default);
    Task<CloudBackupOperationResult> DeleteAsync(string backupId, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null result is possible here, unlike the other cloud operations.
    /// </summary>
    Task<CloudBackupOperationResult?> CreateAutomaticBackupIfDueAsync(CancellationToken cancellationToken = default);
}
