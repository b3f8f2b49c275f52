using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace Madrasati.Services.AcademicYears;

/// <summary>
/// Info about a single academic-year archive file.
/// </summary>
public sealed record AcademicYearInfo(
    string Label,       // "2025-2026"
    string Path,        // full file path
    long SizeBytes,
    bool IsActive,
    bool IsLegacy)
{
    /// <summary>
    /// Switches to MB at exactly 1,048,576 bytes; for example, 1,572,864 bytes shows "1.5 MB",
    /// while 512 bytes shows "0.5 KB".
    /// </summary>
    public string SizeText => SizeBytes >= 1024L * 1024
        ? $"{SizeBytes / (1024.0 * 1024):0.0} MB"
        : $"{SizeBytes / 1024.0:0.0} KB";
}

public sealed record AcademicYearOperationResult(bool Success, string Message);
