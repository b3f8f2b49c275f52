/*
 * Backs a form for adding or editing a student, exposing each field as a generated observable
 * property. FromEntity fills a new instance from a stored Student, and ToEntity builds a fresh
 * Student from the current values. Enrollment features work only after LoadEnrolledClassesAsync
 * has supplied the two services, and only when Id is positive. The enroll and unenroll commands
 * each call the class service and then rebuild both class lists through ReloadEnrollmentsAsync.
 */
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Services.Classes;
using Madrasati.Services.Students;
using Madrasati.WPF.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Madrasati.WPF.ViewModels.Pages;

public partial class StudentEditViewModel : ObservableObject
{
    [ObservableProperty] private string _firstName  = string.Empty;
    [ObservableProperty] private string _lastName   = string.Empty;
    /// <summary>
    /// New students start ten years before today; FromEntity uses the same fallback when the stored
    /// birth date is default.
    /// </summary>
    [ObservableProperty] private DateTime _dateOfBirth = DateTime.Today.AddYears(-10);
    [ObservableProperty] private Gender _gender     = Gender.Male;
    [ObservableProperty] private string _parentName  = string.Empty;
    [ObservableProperty] private string _parentPhone = string.Empty;
    [ObservableProperty] private DateTime _enrollmentDate = DateTime.Today;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(EnrollInClassCommand))] private SchoolClass? _classToEnroll;
    [ObservableProperty] private int _id;

    private IStudentService? _studentService;
    private IClassService?   _classService;

    public bool HasEnrolledClasses  => EnrolledClasses.Count  > 0;
    public bool HasAvailableClasses => AvailableClasses.Count > 0;

    public bool IsExisting => Id > 0;
    public bool IsNew      => Id == 0;
    public string Title    => IsNew ? LocalizationManager.Get("Student_Add") : LocalizationManager.Get("Student_Edit");

    // ── Gender helpers ──────────────────────────────────────────────────────

    public bool IsMale
    {
        get => Gender == Gender.Male;
        // Setting false leaves Gender unchanged, so only setting the other option switches it, as
        // with a radio-button pair.
        set => Gender = value ? Gender.Male : Gender;
    }

    public bool IsFemale
    {
        get => Gender == Gender.Female;
        set => Gender = value ? Gender.Female : Gender;
    }

    /// <summary>
    /// IsMale and IsFemale are computed from Gender, so they are raised here for bindings to
    /// refresh.
    /// </summary>
    partial void OnGenderChanged(Gender value)
    {
        OnPropertyChanged(nameof(IsMale));
        OnPropertyChanged(nameof(IsFemale));
    }

    /// <summary>
    /// Resetting to DateTime.Today re-enters this handler, but the second call sees today's date
    /// and stops.
    /// </summary>
    partial void OnEnrollmentDateChanged(DateTime value)
    {
        // تاريخ التسجيل مثبّت على "اليوم" دائمًا، ولا يُعدّل من شاشة التعديل
        if (value.Date != DateTime.Today)
            EnrollmentDate = DateTime.Today;
    }

    // ── Factory ─────────────────────────────────────────────────────────────

    public static StudentEditViewModel FromEntity(Student s) => new()
    {
        Id          = s.Id,
        FirstName   = s.FirstName,
        LastName    = s.LastName,
        DateOfBirth = s.DateOfBirth == default ? DateTime.Today.AddYears(-10) : s.DateOfBirth,
        Gender      = s.Gender,
        ParentName  = s.ParentName,
        ParentPhone = s.ParentPhone,
        EnrollmentDate = DateTime.Today, // مثبّت على اليوم عند التعديل
        IsActive    = s.IsActive,
        Notes       = s.Notes,
    };

    /// <summary>
    /// Text fields are trimmed, so "  Ali " is saved as "Ali".
    /// </summary>
    public Student ToEntity() => new()
    {
        Id          = Id,
        FirstName   = FirstName.Trim(),
        LastName    = LastName.Trim(),
        DateOfBirth = DateOfBirth,
        Gender      = Gender,
        ParentName  = ParentName.Trim(),
        ParentPhone = ParentPhone.Trim(),
        EnrollmentDate = DateTime.Today, // مثبّت على اليوم — تاريخ إدخال الطالب
        IsActive    = IsActive,
        Notes       = Notes.Trim(),
    };

    /// <summary>
    /// Names are checked before trimming, but whitespace-only input still fails, so ToEntity cannot
    /// produce an empty name.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName);

    // ── Enrollments ─────────────────────────────────────────────────────────

    public ObservableCollection<SchoolClass> EnrolledClasses   { get; } = new();
    public ObservableCollection<SchoolClass> AvailableClasses  { get; } = new();

    /// <summary>Call once after the view model is created (student may be new or existing).</summary>
    public async Task LoadEnrolledClassesAsync(IStudentService studentService, IClassService classService)
    {
        _studentService = studentService;
        _classService   = classService;

        // A new student keeps both class lists empty; the services are still stored above.
        if (Id == 0) return; // new student — nothing to load yet

        await ReloadEnrollmentsAsync();
    }

    private async Task ReloadEnrollmentsAsync()
    {
        // Returns without changes until services are set and the student has an Id.
        if (_studentService is null || _classService is null || Id == 0) return;

        // Enrolled classes
        var enrolled = await _studentService.GetEnrolledClassesAsync(Id);
        EnrolledClasses.Clear();
        foreach (var c in enrolled) EnrolledClasses.Add(c);

        // Available = all classes the student is NOT yet in
        var all = await _classService.GetAllAsync(null, true);
        // Example: enrolled ids {3, 5} and all ids {1, 3, 5, 7} leave classes 1 and 7 available.
        var enrolledIds = enrolled.Select(c => c.Id).ToHashSet();
        AvailableClasses.Clear();
        foreach (var c in all.Where(c => !enrolledIds.Contains(c.Id)))
            AvailableClasses.Add(c);

        // These flags are computed from the collections and are not raised automatically, so they
        // are raised after both lists are rebuilt.
        OnPropertyChanged(nameof(HasEnrolledClasses));
        OnPropertyChanged(nameof(HasAvailableClasses));
        // CanEnrollInClass also depends on _classService, which the generated notification for
        // ClassToEnroll does not cover.
        EnrollInClassCommand.NotifyCanExecuteChanged();
    }

    // ── Commands ─────────────────────────────────────────────────────────────

    private bool CanEnrollInClass() => ClassToEnroll is not null && _classService is not null && Id > 0;

    [RelayCommand(CanExecute = nameof(CanEnrollInClass))]
    private async Task EnrollInClassAsync()
    {
        // Repeats the CanExecute checks in case the command runs while its state is stale.
        if (_classService is null || ClassToEnroll is null) return;
        await _classService.EnrollStudentAsync(ClassToEnroll.Id, Id);
        // Clearing the selection disables the command until another class is picked; the chosen
        // class also leaves AvailableClasses on reload.
        ClassToEnroll = null;
        await ReloadEnrollmentsAsync();
    }

    [RelayCommand]
    private async Task UnenrollFromClassAsync(SchoolClass schoolClass)
    {
        // This command has no CanExecute, so all checks happen here, including a null parameter
        // from the view.
        if (_classService is null || schoolClass is null || Id == 0) return;
        await _classService.RemoveEnrollmentAsync(schoolClass.Id, Id);
        await ReloadEnrollmentsAsync();
    }
}
