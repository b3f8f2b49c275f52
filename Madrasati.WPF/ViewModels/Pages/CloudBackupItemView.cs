using Madrasati.Services.Backup;

namespace Madrasati.WPF.ViewModels.Pages;

/// <summary>
/// A cloud backup row; Id is the parameter of the restore and delete commands.
/// </summary>
public sealed class CloudBackupItemView
{
    private readonly CloudBackupItem _item;

    public CloudBackupItemView(CloudBackupItem item)
    {
        _item = item;
    }

    public string Id => _item.Id;
    public string CreatedText => _item.CreatedOnUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    public string AcademicYearsText => string.Join(", ", _item.AcademicYears);
    public string SizeText => _item.SizeBytes >= 1024 * 1024
        ? $"{_item.SizeBytes / 1048576.0:0.0} MB"
        : $"{_item.SizeBytes / 1024.0:0.0} KB";
}
