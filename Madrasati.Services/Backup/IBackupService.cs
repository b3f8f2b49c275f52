/*
 * Declares the contract for local backups: creating one in an optional folder, restoring from a
 * path, listing backups with time and size, and pruning old ones.
 */
namespace Madrasati.Services.Backup;

public interface IBackupService
{
    Task<BackupResult> CreateBackupAsync(string? folder = null);
    Task<BackupResult> RestoreBackupAsync(string backupPath);
    Task<IReadOnlyList<BackupFileInfo>> GetBackupsAsync(string? folder = null);
    Task CleanupOldBackupsAsync(string? folder = null, int keepDaily = 7);
    string GetDefaultBackupFolder();
}

public sealed record BackupFileInfo(string Path, string FileName, DateTime CreatedAt, long SizeBytes);
