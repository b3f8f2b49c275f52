using Madrasati.Data;
using Madrasati.Domain.Licensing;
using Madrasati.Services.Security;
using Madrasati.Services.Settings;
using Microsoft.Data.Sqlite;
using Serilog;

namespace Madrasati.Services.Backup;

/// <summary>
/// Local backups of the active academic year's database: SQLite snapshots named by their time in
/// the chosen folder, the folder of the settings, or Backups in the app data folder.
/// </summary>
public sealed class BackupService : IBackupService
{
    private const string FilePrefix = "madrasati-backup-";
    private static readonly string[] RequiredTables = ["AppSettings", "Users", "Students"];
    private readonly ISettingsService _settingsService;
    private readonly ILicenseAccessState _licenseAccessState;

    public BackupService(ISettingsService settingsService, ILicenseAccessState licenseAccessState)
    {
        _settingsService = settingsService;
        _licenseAccessState = licenseAccessState;
    }

    public string GetDefaultBackupFolder()
        => Path.Combine(AcademicYearDatabaseManager.GetAppDataFolder(), "Backups");

    /// <summary>
    /// Writes nothing to the database, so it also runs in read-only licence mode.
    /// </summary>
    public async Task<BackupResult> CreateBackupAsync(string? folder = null)
    {
        var databasePath = GetActiveDatabasePath();
        if (!File.Exists(databasePath))
            return new BackupResult(false, string.Empty, "Database file was not found.");

        var target = await ResolveFolderAsync(folder);
        Directory.CreateDirectory(target);
        var path = Path.Combine(target, $"{FilePrefix}{DateTime.Now:yyyyMMdd-HHmmss-fff}.db");
        await CreateConsistentSnapshotAsync(databasePath, path, CancellationToken.None);
        Log.Information("Backup created at {Path}", path);
        return new BackupResult(true, path, "Backup created.");
    }

    /// <summary>
    /// The current database is copied beside the chosen backup first, then the backup is written
    /// over it; the app is restarted to use it.
    /// </summary>
    public async Task<BackupResult> RestoreBackupAsync(string backupPath)
    {
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);
        if (!File.Exists(backupPath))
            return new BackupResult(false, backupPath, "Backup file was not found.");
        if (!await IsMadrasatiDatabaseAsync(backupPath))
            return new BackupResult(false, backupPath, "The selected file is not a valid Madrasati database backup.");

        var databasePath = GetActiveDatabasePath();
        string? safetyPath = null;
        if (File.Exists(databasePath))
        {
            try
            {
                safetyPath = Path.Combine(
                    Path.GetDirectoryName(Path.GetFullPath(backupPath))!,
                    $"{FilePrefix}{DateTime.Now:yyyyMMdd-HHmmss-fff}-before-restore.db");
                await CreateConsistentSnapshotAsync(databasePath, safetyPath, CancellationToken.None);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Safety backup before restore failed");
                return new BackupResult(false, backupPath, "Could not create safety backup before restore.");
            }
        }

        // Pooled connections of the running app are let go, so the restored pages are what the
        // next connection reads.
        SqliteConnection.ClearAllPools();
        await CreateConsistentSnapshotAsync(backupPath, databasePath, CancellationToken.None);
        Log.Information("Backup {Path} restored; safety copy {SafetyPath}", backupPath, safetyPath);
        return new BackupResult(true, backupPath, "Backup restored. Restart the app to use the restored data.", safetyPath);
    }

    /// <summary>
    /// Newest first.
    /// </summary>
    public async Task<IReadOnlyList<BackupFileInfo>> GetBackupsAsync(string? folder = null)
    {
        var target = await ResolveFolderAsync(folder);
        if (!Directory.Exists(target))
            return [];

        return Directory.GetFiles(target, FilePrefix + "*.db")
            .Select(path => new FileInfo(path))
            .Select(file => new BackupFileInfo(file.FullName, file.Name, file.LastWriteTime, file.Length))
            .OrderByDescending(backup => backup.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Keeps every backup of the keepDaily most recent days that have one and deletes the older
    /// ones, so a long pause in backing up never empties the folder.
    /// </summary>
    public async Task CleanupOldBackupsAsync(string? folder = null, int keepDaily = 7)
    {
        var backups = await GetBackupsAsync(folder);
        var keptDays = backups.Select(backup => backup.CreatedAt.Date).Distinct().Take(Math.Max(1, keepDaily)).ToHashSet();
        foreach (var backup in backups.Where(backup => !keptDays.Contains(backup.CreatedAt.Date)))
        {
            File.Delete(backup.Path);
            Log.Information("Old backup {Path} removed", backup.Path);
        }
    }

    /// <summary>
    /// Copies a database through SQLite's backup API, which reads one consistent state even while
    /// the app writes, and leaves the destination a whole database.
    /// </summary>
    internal static async Task CreateConsistentSnapshotAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        await using var source = new SqliteConnection(ConnectionString(sourcePath, SqliteOpenMode.ReadOnly));
        await using var destination = new SqliteConnection(ConnectionString(destinationPath, SqliteOpenMode.ReadWriteCreate));
        await source.OpenAsync(cancellationToken);
        await destination.OpenAsync(cancellationToken);
        source.BackupDatabase(destination);
    }

    private static async Task<bool> IsMadrasatiDatabaseAsync(string path)
    {
        if (!await CloudBackupPackage.IsHealthyDatabaseAsync(path, CancellationToken.None))
            return false;

        await using var connection = new SqliteConnection(ConnectionString(path, SqliteOpenMode.ReadOnly));
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ($a, $b, $c);";
        command.Parameters.AddWithValue("$a", RequiredTables[0]);
        command.Parameters.AddWithValue("$b", RequiredTables[1]);
        command.Parameters.AddWithValue("$c", RequiredTables[2]);
        return Convert.ToInt32(await command.ExecuteScalarAsync()) == RequiredTables.Length;
    }

    private async Task<string> ResolveFolderAsync(string? folder)
    {
        if (!string.IsNullOrWhiteSpace(folder))
            return folder.Trim();
        var settings = await _settingsService.GetAsync();
        return string.IsNullOrWhiteSpace(settings.BackupFolder) ? GetDefaultBackupFolder() : settings.BackupFolder.Trim();
    }

    private static string GetActiveDatabasePath()
        => AcademicYearDatabaseManager.GetActiveDatabasePath(AcademicYearDatabaseManager.GetAppDataFolder());

    private static string ConnectionString(string path, SqliteOpenMode mode)
        => new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString();
}
