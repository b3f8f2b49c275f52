/*
 * Presents one backup file's info for a list: the date and time as text, and the size in
 * one-decimal MB or KB. For example, 1,572,864 bytes shows as 1.5 MB and 512,000 bytes as 500.0
 * KB.
 */
using Madrasati.Services.Backup;

namespace Madrasati.WPF.ViewModels.Pages;

public sealed class BackupFileItem
{
    private readonly BackupFileInfo _info;

    public BackupFileItem(BackupFileInfo info)
    {
        _info = info;
    }

    public string Path => _info.Path;
    public string FileName => _info.FileName;
    public DateTime CreatedAt => _info.CreatedAt;
    public string DateText => _info.CreatedAt.ToString("yyyy-MM-dd");
    public string TimeText => _info.CreatedAt.ToString("HH:mm");

    /// <summary>
    /// Shown in MB from 1 MiB up, otherwise in KB.
    /// </summary>
    public string SizeText => _info.SizeBytes >= 1024 * 1024
        ? $"{_info.SizeBytes / 1048576.0:0.0} MB"
        : $"{_info.SizeBytes / 1024.0:0.0} KB";
}
