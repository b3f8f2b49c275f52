namespace Madrasati.Services.Backup;

/// <summary>نتيجة عمل نسخة احتياطية.</summary>
public sealed record BackupResult(
    bool Success,
    string Path,
    string Message,
    string? SafetyBackupPath = null);
