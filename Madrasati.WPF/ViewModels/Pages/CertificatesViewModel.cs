/*
 * Lets the user pick a student, a certificate kind, an issue date, an achievement and an optional
 * teacher name. It then asks the certificate service to write the PDF and opens the file with the
 * shell. The student list is loaded once, from the constructor. The student and a non-blank
 * achievement are required; the teacher name may be empty.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Domain.Entities;
using Madrasati.Services.Reports;
using Madrasati.Services.Students;
using Madrasati.WPF.Helpers;
using Serilog;

namespace Madrasati.WPF.ViewModels.Pages;

/// <summary>
/// Issues a student's certificate as a PDF in Documents/Madrasati/Certificates and opens it.
/// </summary>
public partial class CertificatesViewModel : ViewModelBase
{
    private readonly ICertificateService _certificateService;
    private readonly IStudentService _studentService;

    [ObservableProperty] private Student? _selectedStudent;
    /// <summary>
    /// Starts at the enum's default value until the user picks one.
    /// </summary>
    [ObservableProperty] private CertificateKind _kind;
    [ObservableProperty] private DateTime _issueDate = DateTime.Today;
    [ObservableProperty] private string _achievement = string.Empty;
    [ObservableProperty] private string _teacherName = string.Empty;

    public CertificatesViewModel(ICertificateService certificateService, IStudentService studentService)
    {
        _certificateService = certificateService;
        _studentService = studentService;
        // Not awaited, and LoadAsync sets no status of its own.
        _ = LoadAsync();
    }

    public ObservableCollection<Student> Students { get; } = new();
    public IReadOnlyList<CertificateKind> KindValues { get; } = Enum.GetValues<CertificateKind>();

    private async Task LoadAsync()
    {
        var students = await _studentService.GetAllAsync();
        Students.Clear();
        foreach (var student in students)
            Students.Add(student);
    }

    [RelayCommand]
    private async Task CreateCertificateAsync()
    {
        if (SelectedStudent is null || string.IsNullOrWhiteSpace(Achievement))
        {
            SetStatus(LocalizationManager.Get("Certificates_Required"), false);
            return;
        }

        IsBusy = true;
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Madrasati", "Certificates");
            Directory.CreateDirectory(folder);
            // The name joins the student id, the kind's enum name and the issue date as yyyyMMdd,
            // so the same student, kind and day always give the same file name.
            var path = Path.Combine(folder, $"certificate-{SelectedStudent.Id}-{Kind}-{IssueDate:yyyyMMdd}.pdf");
            // The achievement and the teacher name are trimmed here; the teacher name may be
            // blank.
            await _certificateService.GeneratePdfAsync(SelectedStudent.Id, Kind, IssueDate, Achievement.Trim(), TeacherName.Trim(), path);
            SetStatus(string.Format(LocalizationManager.Get("Report_Exported"), path), true);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to issue the certificate");
            SetStatus(LocalizationManager.Get("Report_ExportFailed") + " " + ex.Message, false);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
