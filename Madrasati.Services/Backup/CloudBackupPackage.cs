/*
 * Packages every academic-year database and an optional school logo into one zip backup, and
 * unpacks and checks such a zip before a restore. CreateAsync snapshots each database into a
 * staging folder under workingRoot, copies the logo, writes manifest.json listing those entries,
 * then zips the folder. ExtractAndValidateAsync reverses this: it unpacks under entry-count and
 * size limits, routes every entry path through ResolveArchiveDestination, then checks the
 * manifest, each database's integrity and the logo before returning a PendingCloudRestore. Both
 * directions share JsonOptions, so manifest property names match on write and read.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Madrasati.Data;
using Madrasati.Services.Settings;
using Microsoft.Data.Sqlite;

namespace Madrasati.Services.Backup;

public sealed class CloudBackupPackage
{
    /// <summary>
    /// Written into every manifest and required to match exactly on extraction, so an archive with
    /// any other version is rejected.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// 2 × 1024 × 1024 × 1024 = 2,147,483,648 bytes, the cap on the summed uncompressed length of
    /// all archive entries.
    /// </summary>
    private const long MaximumExpandedBytes = 2L * 1024L * 1024L * 1024L;
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive property matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    private readonly ISettingsService _settingsService;

    public CloudBackupPackage(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// Reports "Snapshot" once per database with its index and the total, then "Compress" with no
    /// total. Returns the zip path, the year labels in snapshot order and the zip size.
    /// </summary>
    internal async Task<CloudBackupPackageResult> CreateAsync(
        string workingRoot,
        string appVersion,
        IProgress<CloudBackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        var appData = AcademicYearDatabaseManager.GetAppDataFolder();
        var databases = AcademicYearDatabaseManager.GetAvailableYears(appData);
        if (databases.Count == 0)
        {
            throw new InvalidOperationException("No Madrasati database was found.");
        }

        var packageRoot = Path.Combine(workingRoot, "package");
        Directory.CreateDirectory(Path.Combine(packageRoot, "databases"));
        var entries = new List<CloudBackupDatabaseEntry>();

        for (var index = 0; index < databases.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var database = databases[index];
            progress?.Report(new CloudBackupProgress("Snapshot", index, databases.Count));
            // The index prefix keeps file names unique even when two labels sanitize to the same
            // token; for example, the third database labelled "2023/2024" becomes
            // "databases/02-2023_2024.db".
            var token = SanitizeToken(database.Label);
            var relativePath = $"databases/{index:D2}-{token}.db";
            var destination = Path.Combine(packageRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
            await BackupService.CreateConsistentSnapshotAsync(database.Path, destination, cancellationToken);
            // The manifest keeps the forward-slash relative path; ResolveArchiveDestination
            // converts it back to the local separator on extraction.
            entries.Add(new CloudBackupDatabaseEntry(database.Label, relativePath));
        }

        string? logoEntry = null;
        var settings = await _settingsService.GetAsync();
        // The logo is optional: an empty setting, a missing file or a file over 10 MiB (10,485,760
        // bytes) leaves logoEntry null, so the manifest records no logo.
        if (!string.IsNullOrWhiteSpace(settings.LogoPath) && File.Exists(settings.LogoPath))
        {
            var info = new FileInfo(settings.LogoPath);
            if (info.Length <= 10L * 1024L * 1024L)
            {
                var extension = SanitizeLogoExtension(info.Extension);
                logoEntry = "assets/school-logo" + extension;
                var destination = Path.Combine(packageRoot, logoEntry.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(info.FullName, destination, overwrite: true);
            }
        }

        // The active year label stored here must match one of the database entries, or
        // ExtractAndValidateAsync rejects the archive.
        var manifest = new CloudBackupManifest(
            FormatVersion,
            "MADRASATI",
            appVersion,
            DateTime.UtcNow,
            AcademicYearDatabaseManager.GetActiveYearLabel(appData),
            entries,
            logoEntry);
        await File.WriteAllTextAsync(
            Path.Combine(packageRoot, "manifest.json"),
            JsonSerializer.Serialize(manifest, JsonOptions),
            cancellationToken);

        progress?.Report(new CloudBackupProgress("Compress", 0, null));
        var archivePath = Path.Combine(workingRoot, "madrasati-backup.zip");
        // With includeBaseDirectory false, manifest.json sits at the archive root, where
        // extraction looks for it. The zip is written beside packageRoot, not inside it, so it
        // does not include itself.
        ZipFile.CreateFromDirectory(packageRoot, archivePath, CompressionLevel.Optimal, includeBaseDirectory: false);
        return new CloudBackupPackageResult(
            archivePath,
            entries.Select(item => item.AcademicYear).ToList(),
            new FileInfo(archivePath).Length);
    }

    /// <summary>
    /// Any failed check throws InvalidDataException after the entries are already written, leaving
    /// them in destinationRoot.
    /// </summary>
    internal async Task<PendingCloudRestore> ExtractAndValidateAsync(
        string archivePath,
        string destinationRoot,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destinationRoot);
        long expandedBytes = 0;

        using (var archive = ZipFile.OpenRead(archivePath))
        {
            if (archive.Entries.Count > 100)
            {
                throw new InvalidDataException("Backup contains too many files.");
            }

            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // entry.Length is the uncompressed size the archive declares; checked makes an
                // overflowing sum throw instead of wrapping past the limit test.
                expandedBytes = checked(expandedBytes + entry.Length);
                if (expandedBytes > MaximumExpandedBytes)
                {
                    throw new InvalidDataException("Backup expands beyond the allowed size.");
                }

                var destination = ResolveArchiveDestination(destinationRoot, entry.FullName);
                // An entry with an empty Name is a directory entry, since its full name ends in a
                // slash.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using var source = entry.Open();
                // CreateNew throws if the file already exists, so a duplicate entry name fails
                // instead of overwriting an earlier file.
                await using var target = new FileStream(
                    destination,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 128 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                await source.CopyToAsync(target, cancellationToken);
            }
        }

        var manifestPath = Path.Combine(destinationRoot, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            throw new InvalidDataException("Backup manifest is missing.");
        }

        var rawManifest = await File.ReadAllTextAsync(manifestPath, cancellationToken);
        var manifest = JsonSerializer.Deserialize<CloudBackupManifest>(rawManifest, JsonOptions)
            ?? throw new InvalidDataException("Backup manifest is invalid.");
        // The archive must have format version 1, the product code in any letter case, at least
        // one database, and an active year that equals some database's year after NormalizeLabel.
        if (manifest.FormatVersion != FormatVersion ||
            !string.Equals(manifest.ProductCode, "MADRASATI", StringComparison.OrdinalIgnoreCase) ||
            manifest.Databases.Count == 0 ||
            !manifest.Databases.Any(item => string.Equals(
                AcademicYearDatabaseManager.NormalizeLabel(item.AcademicYear),
                AcademicYearDatabaseManager.NormalizeLabel(manifest.ActiveAcademicYear),
                StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Backup does not belong to this version of Madrasati.");
        }

        foreach (var database in manifest.Databases)
        {
            // Manifest paths pass through the same resolver, so the manifest cannot point
            // validation at a file outside destinationRoot.
            var path = ResolveArchiveDestination(destinationRoot, database.EntryPath);
            if (!File.Exists(path) || !await IsHealthyDatabaseAsync(path, cancellationToken))
            {
                throw new InvalidDataException($"Database snapshot for {database.AcademicYear} failed validation.");
            }
        }

        if (!string.IsNullOrWhiteSpace(manifest.LogoEntry) &&
            !File.Exists(ResolveArchiveDestination(destinationRoot, manifest.LogoEntry)))
        {
            throw new InvalidDataException("Backup logo entry is missing.");
        }

        return new PendingCloudRestore(
            manifest.FormatVersion,
            manifest.ActiveAcademicYear,
            manifest.Databases,
            manifest.LogoEntry,
            DateTime.UtcNow);
    }

    /// <summary>
    /// Appending the separator to the root stops a sibling such as "C:\rootX" from matching root
    /// "C:\root". For example, entry "../x" under "C:\root" resolves to "C:\x", which lacks the
    /// "C:\root\" prefix and throws. A path equal to the root itself is also rejected.
    /// </summary>
    internal static string ResolveArchiveDestination(string root, string entryPath)
    {
        var rootPath = Path.GetFullPath(root);
        var rootPrefix = rootPath + Path.DirectorySeparatorChar;
        var destinationPath = Path.GetFullPath(Path.Combine(
            root,
            entryPath.Replace('/', Path.DirectorySeparatorChar)));
        if (!destinationPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Backup contains an unsafe file path.");
        }

        return destinationPath;
    }

    internal static async Task<bool> IsHealthyDatabaseAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // Read-only mode with pooling off means no pooled handle keeps the snapshot file open
            // after the check.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private,
                Pooling = false
            };
            await using var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // quick_check returns the single row "ok" for a healthy file; ExecuteScalarAsync reads
            // that first value, and any other text or any exception gives false.
            command.CommandText = "PRAGMA quick_check;";
            var result = await command.ExecuteScalarAsync(cancellationToken);
            return string.Equals(result?.ToString(), "ok", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Every character that is not a Unicode letter or digit becomes '_', then the edge underscores
    /// are trimmed; "2023-2024" gives "2023_2024", while "---" trims to empty and falls back to
    /// "year".
    /// </summary>
    private static string SanitizeToken(string value)
    {
        var token = new string(value.Select(static character => char.IsLetterOrDigit(character)
            ? character
            : '_').ToArray()).Trim('_');
        return string.IsNullOrWhiteSpace(token) ? "year" : token;
    }

    /// <summary>
    /// Only the listed image extensions are kept, lower-cased; ".PNG" becomes ".png", while ".tiff"
    /// or an empty extension becomes ".img".
    /// </summary>
    private static string SanitizeLogoExtension(string extension)
    {
        var normalized = extension.ToLowerInvariant();
        return normalized is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".webp"
            ? extension.ToLowerInvariant()
            : ".img";
    }
}
