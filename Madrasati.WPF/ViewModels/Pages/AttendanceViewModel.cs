/*
 * Drives the attendance page. The constructor loads the class list and selects the first class.
 * That selection, like any later change of class or date, reloads one editable row per student for
 * the chosen day. Saving turns the rows back into entries and sends them in one call. The report
 * command builds a preview view model and hands it to whatever the page has set as its host.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Services.Attendance;
using Madrasati.Services.Classes;
using Madrasati.Services.Reports;
using Madrasati.WPF.Helpers;
using Serilog;

namespace Madrasati.WPF.ViewModels.Pages;

/// <summary>
/// Records one class's attendance for one day, and opens the class's attendance report for the
/// month up to that day.
/// </summary>
public partial class AttendanceViewModel : ViewModelBase
{
    private readonly IAttendanceService _attendanceService;
    private readonly IClassService _classService;
    private readonly IAttendanceReportService _reportService;

    /// <summary>
    /// Changing this or Date clears and reloads the rows through the generated change hooks below.
    /// </summary>
    [ObservableProperty] private SchoolClass? _selectedClass;
    [ObservableProperty] private DateTime _date = DateTime.Today;

    public AttendanceViewModel(IAttendanceService attendanceService, IClassService classService, IAttendanceReportService reportService)
    {
        _attendanceService = attendanceService;
        _classService = classService;
        _reportService = reportService;
        _ = LoadAsync();
    }

    public ObservableCollection<SchoolClass> Classes { get; } = new();
    public ObservableCollection<AttendanceRowViewModel> Entries { get; } = new();
    /// <summary>
    /// Every value of the enum, for the status picker of each row.
    /// </summary>
    public IReadOnlyList<AttendanceStatus> StatusValues { get; } = Enum.GetValues<AttendanceStatus>();

    /// <summary>
    /// Set by the page to show the report preview window.
    /// </summary>
    public Action<AttendanceReportPreviewViewModel>? ShowReportHost { get; set; }

    partial void OnSelectedClassChanged(SchoolClass? value) => _ = LoadEntriesAsync();

    partial void OnDateChanged(DateTime value) => _ = LoadEntriesAsync();

    private async Task LoadAsync()
    {
        try
        {
            var classes = await _classService.GetAllAsync();
            Classes.Clear();
            foreach (var schoolClass in classes)
                Classes.Add(schoolClass);
            // Setting the first class here is what triggers the first row load. With no classes it
            // stays null and the grid stays empty.
            SelectedClass = Classes.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load classes for attendance");
            SetStatus(LocalizationManager.Get("Classes_LoadFailed"), false);
        }
    }

    /// <summary>
    /// One row for each student enrolled in the class, with the status already stored for the day.
    /// </summary>
    private async Task LoadEntriesAsync()
    {
        // Rows are cleared before the null check, so clearing the selection also empties the grid.
        Entries.Clear();
        if (SelectedClass is null)
            return;

        IsBusy = true;
        try
        {
            foreach (var entry in await _attendanceService.GetForClassDateAsync(SelectedClass.Id, Date))
                Entries.Add(new AttendanceRowViewModel(entry));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load attendance");
            SetStatus(LocalizationManager.Get("Attendance_LoadFailed"), false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAttendanceAsync()
    {
        if (SelectedClass is null)
            return;

        IsBusy = true;
        try
        {
            // The count the service returns is placed into the saved message.
            var changed = await _attendanceService.SaveAsync(SelectedClass.Id, Date, Entries.Select(row => row.ToEntry()).ToList());
            SetStatus(string.Format(LocalizationManager.Get("Attendance_Saved"), changed), true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save attendance");
            // Service rule messages, such as the read-only licence, are shown as they are.
            SetStatus(ex is InvalidOperationException ? ex.Message : LocalizationManager.Get("Attendance_SaveFailed"), false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenReport()
    {
        if (SelectedClass is null)
            return;

        // The period starts on the first of the selected day's month and ends on that day, so the
        // 15th gives the 1st to the 15th. Nothing opens when the page has not set the host.
        ShowReportHost?.Invoke(new AttendanceReportPreviewViewModel(
            _reportService,
            SelectedClass.Id,
            new DateTime(Date.Year, Date.Month, 1),
            Date));
    }
}

/// <summary>
/// One student's editable status and note for the day.
/// </summary>
public partial class AttendanceRowViewModel : ObservableObject
{
    [ObservableProperty] private AttendanceStatus _status;
    [ObservableProperty] private string _notes;

    /// <summary>
    /// The backing fields are set directly, so building a row raises no change notifications.
    /// </summary>
    public AttendanceRowViewModel(AttendanceEntry entry)
    {
        Student = entry.Student;
        _status = entry.Status;
        // A missing note becomes empty text, so ToEntry can trim it.
        _notes = entry.Notes ?? string.Empty;
    }

    public Student Student { get; }

    /// <summary>
    /// Builds a new entry for the same student, with the edited status and the note trimmed.
    /// </summary>
    public AttendanceEntry ToEntry() => new(Student, Status, Notes.Trim());
}
