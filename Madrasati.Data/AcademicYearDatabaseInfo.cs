/*
 * Immutable record with value equality, holding a label, path, size in bytes and legacy flag.
 */
namespace Madrasati.Data;

public sealed record AcademicYearDatabaseInfo(
    string Label,
    string Path,
    long SizeBytes,
    bool IsLegacy);
