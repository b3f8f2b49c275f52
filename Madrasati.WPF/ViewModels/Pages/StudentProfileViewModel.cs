/*
 * Backs a student profile page: a searchable student list and, for the selected student, read-only
 * panels of classes, memorization counts, recent sessions, attendance issues and payments. A
 * change to SearchText runs LoadAsync, which refills Students and picks a selection. A change of
 * SelectedStudent raises the derived text properties and starts LoadProfileAsync, which refills
 * the five panel collections from _db. Both loads take _loadGate in turn, and _searchVersion lets
 * only the newest list load write its rows. When the current user has a TeacherId, classes,
 * sessions and attendance are limited to that teacher's classes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Domain.Quran;
using Madrasati.Services.Classes;
using Madrasati.Services.Security;
using Madrasati.Services.Students;
using Madrasati.WPF.Helpers;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Collections.ObjectModel;

namespace Madrasati.WPF.ViewModels.Pages;

public partial class StudentProfileViewModel : ViewModelBase
{
    private readonly AppDbContext _db;
    private readonly IStudentService _studentService;
    private readonly ICurrentUserContext _currentUser;
    private readonly IClassService _classService;
    /// <summary>
    /// One query at a time on each context: the student service's for the search, _db for the
    /// profile. A load waits for the one before it and then replaces its rows.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    /// <summary>
    /// Counts the searches, so the results of an older search text that come back late are dropped.
    /// </summary>
    private int _searchVersion;

    /// <summary>
    /// CanViewPayments is worked out once here, from the admin flag or the Receptionist role; a
    /// null User counts as neither. The first list load is started but not awaited, so Students may
    /// still be empty when the constructor returns.
    /// </summary>
    public StudentProfileViewModel(AppDbContext db, IStudentService studentService, ICurrentUserContext currentUser, IClassService classService)
    {
        _db = db;
        _studentService = studentService;
        _currentUser = currentUser;
        _classService = classService;
        CanViewPayments = _currentUser.IsAdmin || _currentUser.User?.Role == UserRole.Receptionist;
        LoadAsync();
    }

    public ObservableCollection<Student> Students { get; } = new();
    public ObservableCollection<ProfileInfoRow> Classes { get; } = new();
    public ObservableCollection<ProfileInfoRow> MemorizationSummary { get; } = new();
    public ObservableCollection<ProfileInfoRow> RecentSessions { get; } = new();
    public ObservableCollection<ProfileInfoRow> AttendanceIssues { get; } = new();
    public ObservableCollection<ProfileInfoRow> PaymentRows { get; } = new();

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private Student? _selectedStudent;
    [ObservableProperty] private bool _canViewPayments;

    /// <summary>
    /// These computed properties have no change notification of their own; OnSelectedStudentChanged
    /// raises each one, so a new property of this kind must be added there too.
    /// </summary>
    public string StudentName => SelectedStudent?.FullName ?? LocalizationManager.Get("Common_NoData");
    public string GenderText => SelectedStudent is null ? "-" : FormatGender(SelectedStudent.Gender);
    /// <summary>
    /// Whole years by the calendar, so the age goes up on the birthday itself: born on 13 December
    /// 2016, the student is 10 from 13 December 2026. Math.Max turns a birth date in the future
    /// into 0.
    /// </summary>
    public string AgeText => SelectedStudent is null ? "-" : Math.Max(0, WholeYears(SelectedStudent.DateOfBirth.Date, DateTime.Today)).ToString();
    /// <summary>
    /// ToLocalTime runs before formatting, so the shown day is the local day of the stored
    /// enrolment time.
    /// </summary>
    public string EnrollmentText => SelectedStudent?.EnrollmentDate.ToLocalTime().ToString("yyyy-MM-dd") ?? "-";
    public string StatusText => SelectedStudent is null ? "-" : FormatActive(SelectedStudent.IsActive);
    public string ParentName => Blank(SelectedStudent?.ParentName);
    public string ParentPhone => Blank(SelectedStudent?.ParentPhone);
    public string Notes => Blank(SelectedStudent?.Notes);
    public bool HasStudent => SelectedStudent is not null;

    /// <summary>
    /// Set by the page to show the student editor; without it, adding and editing do nothing.
    /// </summary>
    public Func<StudentEditViewModel, Task<bool>>? EditDialogHost { get; set; }

    [RelayCommand]
    private Task AddStudentAsync() => ShowStudentEditorAsync(new StudentEditViewModel());

    [RelayCommand]
    private Task EditStudentAsync() =>
        SelectedStudent is null ? Task.CompletedTask : ShowStudentEditorAsync(StudentEditViewModel.FromEntity(SelectedStudent));

    /// <summary>
    /// Class enrolments are changed in the editor as they are made; the student's own fields are
    /// saved when the editor is confirmed, and the saved student is then selected.
    /// </summary>
    private async Task ShowStudentEditorAsync(StudentEditViewModel editor)
    {
        if (EditDialogHost is null)
            return;

        // The student's current classes are loaded before the dialog opens. A dialog that returns
        // false ends here with no save and no reload.
        await editor.LoadEnrolledClassesAsync(_studentService, _classService);
        if (!await EditDialogHost(editor))
            return;

        try
        {
            var student = editor.ToEntity();
            if (editor.IsNew)
                student = await _studentService.AddAsync(student);
            else if (!await _studentService.UpdateAsync(student))
            {
                SetStatus(LocalizationManager.Get("Student_SaveFailed"), false);
                return;
            }

            await LoadAsync();
            // The reload uses the current SearchText, so a saved student it filters out is not
            // found. The selection then stays on whatever LoadAsync picked, and because the same
            // value is assigned, no change event fires.
            SelectedStudent = Students.FirstOrDefault(s => s.Id == student.Id) ?? SelectedStudent;
            SetStatus(LocalizationManager.Get("Common_Saved"), true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save student");
            // Service rule messages, such as the read-only licence, are shown as they are.
            SetStatus(ex is InvalidOperationException ? ex.Message : LocalizationManager.Get("Student_SaveFailed"), false);
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // The number is taken before waiting on the gate. If the text goes "Ah" then "Ahm", the
        // first call holds 1 and the second 2, so when the first finishes, _searchVersion is 2 and
        // its rows are dropped.
        var version = ++_searchVersion;
        IsBusy = true;
        try
        {
            IReadOnlyList<Student> students;
            await _loadGate.WaitAsync();
            try
            {
                students = await _studentService.GetAllAsync(SearchText, true);
            }
            finally
            {
                _loadGate.Release();
            }

            // A newer search has started, and its results replace these.
            if (version != _searchVersion)
                return;

            // The Id is kept rather than the object, because the reload returns new Student
            // instances.
            var selectedId = SelectedStudent?.Id;
            Students.Clear();
            foreach (var student in students)
                Students.Add(student);
            // A list bound to the selection clears it along with the items.
            var selectedBefore = SelectedStudent;

            // Keeps the student with the same Id if the new list has it, else the first student;
            // an empty list gives null, which clears the profile.
            SelectedStudent = selectedId.HasValue
                ? Students.FirstOrDefault(s => s.Id == selectedId) ?? Students.FirstOrDefault()
                : Students.FirstOrDefault();

            // Reload the profile here only when the same student object stays selected. A changed
            // selection, even to a fresh copy of the same student, already reloads it through
            // OnSelectedStudentChanged, so this check stops the profile loading twice at once.
            if (SelectedStudent is not null && ReferenceEquals(SelectedStudent, selectedBefore))
                await LoadProfileAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Holds the gate for the whole refill, so rows from two profile loads never interleave. All
    /// five lists are cleared first; with no student selected they stay empty, without the no-data
    /// row.
    /// </summary>
    private async Task LoadProfileAsync()
    {
        await _loadGate.WaitAsync();
        try
        {
            Classes.Clear();
            MemorizationSummary.Clear();
            RecentSessions.Clear();
            AttendanceIssues.Clear();
            PaymentRows.Clear();

            if (SelectedStudent is null)
                return;

            // Copied once, so every query below filters on the same student even if the selection
            // changes during an await.
            var studentId = SelectedStudent.Id;

            // Only active enrolments with a class, ordered by class name, projected to three
            // fields. A class with level "2" and no teacher shows as "2 - -".
            var classes = await _db.ClassEnrollments
                .AsNoTracking()
                .Include(e => e.SchoolClass)
                .ThenInclude(c => c.Teacher)
                .Where(e => e.StudentId == studentId && e.IsActive && e.SchoolClass != null)
                .Where(e => _currentUser.TeacherId == null || e.SchoolClass!.TeacherId == _currentUser.TeacherId)
                .OrderBy(e => e.SchoolClass!.Name)
                .Select(e => new
                {
                    Name = e.SchoolClass!.Name,
                    Level = e.SchoolClass.Level,
                    Teacher = e.SchoolClass.Teacher == null ? null : e.SchoolClass.Teacher.FullName
                })
                .ToListAsync();

            foreach (var item in classes)
                Classes.Add(new ProfileInfoRow(item.Name, $"{item.Level} - {Blank(item.Teacher)}"));
            AddEmptyRowIfNeeded(Classes);

            // Counting is done in the database, one row per status. This panel has no teacher
            // filter, so a teacher sees counts from all of the student's records.
            var records = await _db.MemorizationRecords
                .AsNoTracking()
                .Where(r => r.StudentId == studentId)
                .GroupBy(r => r.Status)
                .Select(g => new { Status = g.Key, Count = g.Count() })
                .ToListAsync();

            // Sorted by the enum's numeric value, not by the shown text.
            foreach (var item in records.OrderBy(x => x.Status))
                MemorizationSummary.Add(new ProfileInfoRow(FormatStatus(item.Status), item.Count.ToString()));
            AddEmptyRowIfNeeded(MemorizationSummary);

            // The ten newest sessions, newest first.
            var sessions = await _db.HifzSessions
                .AsNoTracking()
                .Include(s => s.Teacher)
                .Where(s => s.StudentId == studentId)
                .Where(s => _currentUser.TeacherId == null || s.TeacherId == _currentUser.TeacherId)
                .OrderByDescending(s => s.SessionDate)
                .Take(10)
                .ToListAsync();

            foreach (var item in sessions)
                RecentSessions.Add(new ProfileInfoRow(item.SessionDate.ToString("yyyy-MM-dd"),
                    $"{SurahNameCatalog.FormatRange(item.SurahNumber, item.FromAyah, item.ToAyah, LocalizationManager.Current, item.SurahName)} - {FormatGrade(item.Grade)} - {Blank(item.Teacher?.FullName)}"));
            AddEmptyRowIfNeeded(RecentSessions);

            // Only Absent and Excused records, the ten newest by date, filtered through the
            // class's teacher.
            var attendanceIssues = await _db.AttendanceRecords
                .AsNoTracking()
                .Include(a => a.SchoolClass)
                .Where(a => a.StudentId == studentId)
                .Where(a => a.Status == AttendanceStatus.Absent || a.Status == AttendanceStatus.Excused)
                .Where(a => _currentUser.TeacherId == null || a.SchoolClass!.TeacherId == _currentUser.TeacherId)
                .OrderByDescending(a => a.Date)
                .Take(10)
                .ToListAsync();

            foreach (var item in attendanceIssues)
                AttendanceIssues.Add(new ProfileInfoRow(item.Date.ToString("yyyy-MM-dd"), $"{FormatAttendance(item.Status)} - {Blank(item.SchoolClass?.Name)}"));
            AddEmptyRowIfNeeded(AttendanceIssues);

            // Without payment rights, the panel shows just the no-data row and the payment query
            // is skipped.
            if (!CanViewPayments)
            {
                AddEmptyRowIfNeeded(PaymentRows);
                return;
            }

            // The eight newest payments, newest first, so FirstOrDefault is the latest.
            var payments = await _db.Payments
                .AsNoTracking()
                .Where(p => p.StudentId == studentId)
                .OrderByDescending(p => p.PaidAt)
                .Take(8)
                .ToListAsync();

            var lastPayment = payments.FirstOrDefault();
            // One calendar month after the local date of the last payment, or of enrolment if
            // there is none. Enrolment on 15 March with no payments gives 15 April; a payment on
            // 31 January gives the last day of February, because AddMonths clamps the day.
            var nextPaymentDate = lastPayment is null
                ? SelectedStudent.EnrollmentDate.ToLocalTime().Date.AddMonths(1)
                : lastPayment.PaidAt.ToLocalTime().Date.AddMonths(1);

            // The next-payment row always comes first, even when there are no payments.
            PaymentRows.Add(new ProfileInfoRow(LocalizationManager.Get("Finance_NextPayment"), nextPaymentDate.ToString("yyyy-MM-dd")));
            foreach (var item in payments)
                PaymentRows.Add(new ProfileInfoRow(item.PaidAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), $"{item.Amount:0.##} {item.Currency} - {FormatPaymentPurpose(item)}"));
        }
        finally
        {
            _loadGate.Release();
        }
    }

    /// <summary>
    /// Each keystroke starts a load that is not awaited; superseded loads are dropped by the
    /// version check in LoadAsync.
    /// </summary>
    partial void OnSearchTextChanged(string value) => LoadAsync();
    partial void OnSelectedStudentChanged(Student? value)
    {
        OnPropertyChanged(nameof(StudentName));
        OnPropertyChanged(nameof(GenderText));
        OnPropertyChanged(nameof(AgeText));
        OnPropertyChanged(nameof(EnrollmentText));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(ParentName));
        OnPropertyChanged(nameof(ParentPhone));
        OnPropertyChanged(nameof(Notes));
        OnPropertyChanged(nameof(HasStudent));
        // Fire-and-forget. The property setter cannot await the profile load, which waits for any
        // load still running on _db.
        _ = LoadProfileAsync();
    }

    /// <summary>
    /// Counts the year only once the birthday in the target year has come. From 13 December 2016 to
    /// 12 December 2026, years is 10, but 13 December 2026 is later than the target, so the result
    /// is 9. A 29 February birth moves to 28 February in a non-leap year, so the year counts from
    /// that day.
    /// </summary>
    private static int WholeYears(DateTime from, DateTime to)
    {
        var years = to.Year - from.Year;
        return from.AddYears(years) > to ? years - 1 : years;
    }

    /// <summary>
    /// Null, empty and whitespace-only text all show as "-".
    /// </summary>
    private static string Blank(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value;

    /// <summary>
    /// Adds the single no-data row only when nothing was added, so a panel never shows blank.
    /// </summary>
    private static void AddEmptyRowIfNeeded(ObservableCollection<ProfileInfoRow> rows)
    {
        if (rows.Count == 0)
            rows.Add(new ProfileInfoRow(LocalizationManager.Get("Common_NoData"), "-"));
    }

    /// <summary>
    /// Any value other than Male gets the female text; Arabic and French have their own words, and
    /// every other language gets English.
    /// </summary>
    private static string FormatGender(Gender gender)
        => LocalizationManager.Current switch
        {
            AppLanguage.Arabic => gender == Gender.Male ? "ذكر" : "أنثى",
            AppLanguage.French => gender == Gender.Male ? "Garçon" : "Fille",
            _ => gender == Gender.Male ? "Male" : "Female"
        };

    private static string FormatActive(bool active)
        => LocalizationManager.Current switch
        {
            AppLanguage.Arabic => active ? "نشط" : "غير نشط",
            AppLanguage.French => active ? "Actif" : "Inactif",
            _ => active ? "Active" : "Inactive"
        };

    /// <summary>
    /// Only Arabic gets translated names; other languages show the enum name, as does any status
    /// this switch does not list.
    /// </summary>
    private static string FormatStatus(MemorizationStatus status)
        => LocalizationManager.Current == AppLanguage.Arabic
            ? status switch
            {
                MemorizationStatus.New => "جديد",
                MemorizationStatus.Learning => "قيد الحفظ",
                MemorizationStatus.Memorized => "محفوظ",
                MemorizationStatus.Reviewing => "مراجعة",
                MemorizationStatus.Mastered => "متقن",
                MemorizationStatus.Forgotten => "منسي",
                _ => status.ToString()
            }
            : status.ToString();

    private static string FormatGrade(HifzSessionGrade grade)
        => LocalizationManager.Current == AppLanguage.Arabic
            ? grade switch
            {
                HifzSessionGrade.Excellent => "ممتاز",
                HifzSessionGrade.Good => "جيد",
                HifzSessionGrade.NeedsWork => "يحتاج عملا",
                _ => grade.ToString()
            }
            : grade.ToString();

    /// <summary>
    /// In Arabic every status other than Absent gets the excused text, which is correct here
    /// because the query loads only Absent and Excused.
    /// </summary>
    private static string FormatAttendance(AttendanceStatus status)
        => LocalizationManager.Current == AppLanguage.Arabic
            ? status == AttendanceStatus.Absent ? "غياب" : "غياب مبرر"
            : status.ToString();

    /// <summary>
    /// The custom text is used only for Other with non-blank text; Other with blank text falls
    /// through to the generic label.
    /// </summary>
    private static string FormatPaymentPurpose(Payment payment)
    {
        if (payment.Purpose == PaymentPurpose.Other && !string.IsNullOrWhiteSpace(payment.CustomPurpose))
            return payment.CustomPurpose!;

        return LocalizationManager.Current == AppLanguage.Arabic
            ? payment.Purpose switch
            {
                PaymentPurpose.MonthlyTuition => "اشتراك شهري",
                PaymentPurpose.AnnualTuition => "اشتراك سنوي",
                PaymentPurpose.Registration => "تسجيل",
                _ => "أخرى"
            }
            : payment.Purpose.ToString();
    }
}
