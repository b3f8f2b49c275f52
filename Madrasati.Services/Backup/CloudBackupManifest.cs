/*
 * Immutable records for cloud backups: a manifest listing per-year database entries and a logo
 * entry, a pending restore, and the result of packaging.
 */
using System.IO.Compression;

using Madrasati.Data;

namespace Madrasati.Services.Backup;

internal sealed record CloudBackupManifest(int FormatVersion, string ProductCode, string AppVersion, DateTime CreatedOnUtc, string ActiveAcademicYear, IReadOnlyList<CloudBackupDatabaseEntry> Databases, string LogoEntry);
internal sealed record CloudBackupDatabaseEntry(string AcademicYear, string EntryPath);
/// <summary>
/// Keeps the manifest's restore fields, drops product code, app version and creation time, and adds
/// when the restore was prepared.
/// </summary>
internal sealed record PendingCloudRestore(int FormatVersion, string ActiveAcademicYear, IReadOnlyList<CloudBackupDatabaseEntry> Databases, string LogoEntry, DateTime PreparedOnUtc);
internal sealed record CloudBackupPackageResult(string ArchivePath, IReadOnlyList<string> AcademicYears, long PlaintextSizeBytes);
