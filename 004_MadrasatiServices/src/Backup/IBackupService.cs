using Madrasati.Domain.Models;

namespace Madrasati.Services.Backup;

public interface IBackupService
{
    Task<string> CreateAsync(string destinationFolder, Action<string, double?>? onProgress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Callbacks may be null; the double is nullable, so a stage may arrive without a value.
    /// </summary>
    Task<RestoreResult> RestoreAsync(string zipPath, TimeSpan pushProgramTimeout, Action<string, double?>? onProgress, Func<Task>? reload, CancellationToken cancellationToken = default);
}

public sealed record BackupFileInfo(string Path, string FileName, DateTime CreatedAt, long SizeBytes);
