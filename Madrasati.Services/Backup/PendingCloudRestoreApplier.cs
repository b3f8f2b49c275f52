/*
 * Stages a cloud restore as a folder holding extracted files and a JSON marker, then applies it on
 * a later call by replacing the per-year databases and switching the active academic year.
 * WritePendingAsync moves the extracted folder into the pending root and writes the marker.
 * ApplyIfPendingAsync returns false when there is no marker. Otherwise it checks every database
 * first, snapshots the existing files, swaps the new ones in, and points each restored database at
 * the restored logo. On failure it puts back the snapshots and the previous active year, then
 * rethrows.
 */
using System.Text.Json;
using Madrasati.Data;
using Microsoft.Data.Sqlite;

namespace Madrasati.Services.Backup;

public static class PendingCloudRestoreApplier
{
    private const string PendingFolderName = "PendingCloudRestore";
    private const string MarkerFileName = "pending-restore.json";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string GetPendingRoot(string appDataFolder)
    {
        return Path.Combine(appDataFolder, PendingFolderName);
    }

    internal static async Task WritePendingAsync(
        string appDataFolder,
        string extractedRoot,
        PendingCloudRestore restore,
        CancellationToken cancellationToken)
    {
        var pendingRoot = GetPendingRoot(appDataFolder);
        // Clears any earlier staged restore first, because Directory.Move fails when its
        // destination already exists.
        SafeDeleteDirectory(pendingRoot, appDataFolder);
        Directory.Move(extractedRoot, pendingRoot);
        await File.WriteAllTextAsync(
            Path.Combine(pendingRoot, MarkerFileName),
            JsonSerializer.Serialize(restore, JsonOptions),
            cancellationToken);
    }

    public static async Task<bool> ApplyIfPendingAsync(
        string appDataFolder,
        CancellationToken cancellationToken = default)
    {
        var pendingRoot = GetPendingRoot(appDataFolder);
        var markerPath = Path.Combine(pendingRoot, MarkerFileName);
        if (!File.Exists(markerPath))
            return false;

        var markerJson = await File.ReadAllTextAsync(markerPath, cancellationToken);
        var restore = JsonSerializer.Deserialize<PendingCloudRestore>(markerJson, JsonOptions)
            ?? throw new InvalidDataException("Pending cloud restore is invalid.");
        // Only version 1 with at least one database is accepted; an empty list would replace
        // nothing yet still change the active year.
        if (restore.FormatVersion != 1 || restore.Databases.Count == 0)
            throw new InvalidDataException("Pending cloud restore format is unsupported.");

        // Every database is checked before any live file is touched, so one bad entry fails the
        // whole restore with nothing changed.
        foreach (var database in restore.Databases)
        {
            var source = CloudBackupPackage.ResolveArchiveDestination(pendingRoot, database.EntryPath);
            if (!await CloudBackupPackage.IsHealthyDatabaseAsync(source, cancellationToken))
                throw new InvalidDataException($"Pending database for {database.AcademicYear} is invalid.");
        }

        // Each apply gets its own rollback folder, named by the UTC time to the second in
        // yyyyMMdd_HHmmss form.
        var rollbackRoot = Path.Combine(
            appDataFolder,
            "RestoreRollback",
            DateTime.UtcNow.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(rollbackRoot);
        var originalActiveYear = AcademicYearDatabaseManager.GetActiveYearLabel(appDataFolder);
        var operations = restore.Databases.Select((database, index) =>
        {
            var source = CloudBackupPackage.ResolveArchiveDestination(pendingRoot, database.EntryPath);
            var destination = AcademicYearDatabaseManager.GetDatabasePath(appDataFolder, database.AcademicYear);
            // The index prefix keeps names distinct even when two years sanitize to the same
            // token; index 3 with year "2023/2024" gives "03-2023_2024.db".
            var rollback = Path.Combine(rollbackRoot, $"{index:D2}-{SanitizeToken(database.AcademicYear)}.db");
            return new RestoreOperation(database, source, destination, rollback);
        }).ToList();

        foreach (var operation in operations.Where(item => File.Exists(item.DestinationPath)))
            File.Copy(operation.DestinationPath, operation.RollbackPath, false);

        string? restoredLogoPath = null;
        if (!string.IsNullOrWhiteSpace(restore.LogoEntry))
        {
            var logoSource = CloudBackupPackage.ResolveArchiveDestination(pendingRoot, restore.LogoEntry);
            var extension = Path.GetExtension(logoSource);
            restoredLogoPath = Path.Combine(appDataFolder, $"restored-school-logo{extension}");
            File.Copy(logoSource, restoredLogoPath, true);
        }

        try
        {
            foreach (var operation in operations)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(operation.DestinationPath)!);
                // The source is copied to a ".restoring" sibling and then moved over the
                // destination, so the live file is replaced in one step instead of being written
                // in place.
                var temporary = operation.DestinationPath + ".restoring";
                File.Copy(operation.SourcePath, temporary, true);
                File.Move(temporary, operation.DestinationPath, true);
                // The logo was copied before this loop, so each database can be updated as soon as
                // it is in place.
                if (!string.IsNullOrWhiteSpace(restoredLogoPath))
                    await UpdateLogoPathAsync(operation.DestinationPath, restoredLogoPath, cancellationToken);
            }

            AcademicYearDatabaseManager.SetActiveYearLabel(appDataFolder, restore.ActiveAcademicYear);
        }
        catch
        {
            // Destinations that had a snapshot get it copied back. Those without one did not exist
            // before, so they are deleted. Operations the loop never reached are left as they
            // were.
            foreach (var operation in operations)
            {
                if (File.Exists(operation.RollbackPath))
                    File.Copy(operation.RollbackPath, operation.DestinationPath, true);
                else if (File.Exists(operation.DestinationPath))
                    File.Delete(operation.DestinationPath);
            }

            AcademicYearDatabaseManager.SetActiveYearLabel(appDataFolder, originalActiveYear);
            throw;
        }

        // The staged folder and marker are removed only after success, so a failed restore stays
        // pending and is tried again on the next call.
        SafeDeleteDirectory(pendingRoot, appDataFolder);
        return true;
    }

    private static async Task UpdateLogoPathAsync(
        string databasePath,
        string logoPath,
        CancellationToken cancellationToken)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // With no WHERE clause, every row of AppSettings gets the new logo path.
        command.CommandText = "UPDATE AppSettings SET LogoPath = $logoPath;";
        command.Parameters.AddWithValue("$logoPath", logoPath);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static void SafeDeleteDirectory(string path, string appDataFolder)
    {
        if (!Directory.Exists(path))
            return;
        // The trailing separator stops a sibling folder such as "DataOther" from passing as being
        // inside "Data"; the prefix check ignores case.
        var root = Path.GetFullPath(appDataFolder) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Pending restore path is outside the application data folder.");
        Directory.Delete(full, true);
    }

    private static string SanitizeToken(string value)
    {
        // Each character that is not a letter or digit becomes an underscore, so "2023-2024"
        // becomes "2023_2024".
        return new string(value.Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());
    }

    /// <summary>
    /// Links one archive entry to its staged source file, its live destination, and its rollback
    /// copy path.
    /// </summary>
    private sealed record RestoreOperation(
        CloudBackupDatabaseEntry Database,
        string SourcePath,
        string DestinationPath,
        string RollbackPath);
}
