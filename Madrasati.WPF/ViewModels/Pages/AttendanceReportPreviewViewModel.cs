/*
 * Builds the attendance report preview for one class, or for all classes when the class id is
 * null, over a fixed period. The constructor stores the period as whole dates and starts loading
 * at once. The export command asks the same report service to write the PDF for the same class and
 * period. Load and export failures are logged and shown as status text rather than thrown.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Domain.Entities;
using Madrasati.Services.Reports;
using Madrasati.WPF.Helpers;
using Serilog;

namespace Madrasati.WPF.ViewModels.Pages;

/// <summary>
/// Shows the attendance report of one class (or all classes) for a period, and exports it as PDF.
/// </summary>
public partial class AttendanceReportPreviewViewModel : ViewModelBase
{
    private readonly IAttendanceReportService _reportService;
    /// <summary>
    /// Null stands for all classes and becomes "all" in the exported file name.
    /// </summary>
    private readonly int? _classId;

    [ObservableProperty] private string _className = string.Empty;
    [ObservableProperty] private int _present;
    [ObservableProperty] private int _absent;
    [ObservableProperty] private int _late;
    [ObservableProperty] private int _excused;

    public AttendanceReportPreviewViewModel(IAttendanceReportService reportService, int? classId, DateTime from, DateTime to)
    {
        _reportService = reportService;
        _classId = classId;
        // Times of day are dropped, so the period runs from date to date.
        From = from.Date;
        To = to.Date;
        // Not awaited; LoadAsync catches its own errors, so nothing escapes the constructor.
        _ = LoadAsync();
    }

    public DateTime From { get; }
    public DateTime To { get; }
    public string PeriodText => $"{From:yyyy-MM-dd} - {To:yyyy-MM-dd}";
    public ObservableCollection<AttendanceRecord> Records { get; } = new();

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var data = await _reportService.GetDataAsync(_classId, From, To);
            ClassName = data.SchoolClass.Name;
            Present = data.Present;
            Absent = data.Absent;
            Late = data.Late;
            Excused = data.Excused;
            Records.Clear();
            foreach (var record in data.Records)
                Records.Add(record);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load the attendance report");
            SetStatus(LocalizationManager.Get("Report_LoadFailed"), false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Writes the PDF to Documents/Madrasati/Reports and opens it.
    /// </summary>
    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        IsBusy = true;
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Madrasati", "Reports");
            Directory.CreateDirectory(folder);
            // For class 7 the name is attendance-7-<from>-<to>.pdf, with both dates written as
            // yyyyMMdd. The same class and period always give the same name.
            var path = Path.Combine(folder, $"attendance-{_classId?.ToString() ?? "all"}-{From:yyyyMMdd}-{To:yyyyMMdd}.pdf");
            await _reportService.GeneratePdfAsync(_classId, From, To, path);
            SetStatus(string.Format(LocalizationManager.Get("Report_Exported"), path), true);
            // If opening the file throws, the catch replaces the exported message with the failure
            // text, even though the PDF was already written.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to export the attendance report");
            SetStatus(LocalizationManager.Get("Report_ExportFailed") + " " + ex.Message, false);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
