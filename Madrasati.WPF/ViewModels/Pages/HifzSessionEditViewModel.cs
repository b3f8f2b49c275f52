/*
 * Backs a form that creates or edits a HifzSession, holding its fields as toolkit-generated
 * observable properties. InitializeAsync fills the student, teacher, surah and tajweed error lists
 * from the services, then either applies defaults for a new session or copies the values of an
 * existing one. When the selected surah changes, the ayah range is clamped to that surah's length.
 * IsValid checks the current input, and ToEntity builds a new HifzSession from it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Services.Hifz;
using Madrasati.Services.Quran;
using Madrasati.Services.Settings;
using Madrasati.Services.Students;
using Madrasati.Services.Teachers;
using Madrasati.WPF.Helpers;

namespace Madrasati.WPF.ViewModels.Pages
{
    public partial class HifzSessionEditViewModel : ObservableObject
    {
        private readonly IStudentService _studentService;
        private readonly ITeacherService _teacherService;
        private readonly IQuranReferenceService _quranReferenceService;
        private readonly ISettingsService _settingsService;
        private readonly IHifzSessionService _hifzSessionService;

        public ObservableCollection<Student> Students { get; } = [];
        public ObservableCollection<Teacher> Teachers { get; } = [];
        public ObservableCollection<Surah> Surahs { get; } = [];
        public ObservableCollection<TajweedErrorOptionViewModel> TajweedErrors { get; } = [];

        /// <summary>
        /// Every value of each enum, listed once per instance so the grade and qira'ah pickers can
        /// bind to them.
        /// </summary>
        public IReadOnlyList<QiraAh> QiraAhValues { get; } = Enum.GetValues<QiraAh>();
        public IReadOnlyList<HifzSessionGrade> GradeValues { get; } = Enum.GetValues<HifzSessionGrade>();

        [ObservableProperty]
        private int _id;

        [ObservableProperty]
        private Student? _selectedStudent;

        [ObservableProperty]
        private Teacher? _selectedTeacher;

        [ObservableProperty]
        private Surah? _selectedSurah;

        [ObservableProperty]
        private QiraAh _qiraAh;

        [ObservableProperty]
        private int _fromAyah = 1;

        [ObservableProperty]
        private int _toAyah = 1;

        [ObservableProperty]
        private HifzSessionGrade _grade = HifzSessionGrade.Good;

        [ObservableProperty]
        private DateTime _sessionDate = DateTime.Today;

        [ObservableProperty]
        private string _notes = string.Empty;

        /// <summary>
        /// Leaves every service field null, so InitializeAsync returns at once and all lists stay
        /// empty.
        /// </summary>
        public HifzSessionEditViewModel()
        {
        }

        public HifzSessionEditViewModel(
            IStudentService studentService,
            ITeacherService teacherService,
            IQuranReferenceService quranReferenceService,
            ISettingsService settingsService,
            IHifzSessionService hifzSessionService)
        {
            _studentService = studentService;
            _teacherService = teacherService;
            _quranReferenceService = quranReferenceService;
            _settingsService = settingsService;
            _hifzSessionService = hifzSessionService;
        }

        /// <summary>
        /// Id stays 0 unless InitializeAsync copies it from an existing session.
        /// </summary>
        public bool IsNew => Id == 0;

        public string Title => LocalizationManager.Get(IsNew ? "HifzSession_Add" : "HifzSession_Edit");

        public string AyahRangeHint
        {
            get
            {
                if (SelectedSurah is not null)
                {
                    // The localized format string receives the surah's ayah count as its only
                    // argument.
                    return string.Format(LocalizationManager.Get("Memorization_AyahRangeHint"), SelectedSurah.AyahCount);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Runs whenever SelectedSurah is set. Null is ignored, so the previous range is kept.
        /// </summary>
        partial void OnSelectedSurahChanged(Surah? value)
        {
            if (value is null)
            {
                return;
            }

            // FromAyah is clamped first because ToAyah's lower bound is the new FromAyah. With 7
            // ayahs, a range of 10–12 becomes 7–7. Math.Clamp throws if AyahCount is below 1.
            FromAyah = Math.Clamp(FromAyah, 1, value.AyahCount);
            ToAyah = Math.Clamp(ToAyah, FromAyah, value.AyahCount);
            // AyahRangeHint is computed, so its change has to be raised by hand.
            OnPropertyChanged(nameof(AyahRangeHint));
        }

        public async Task InitializeAsync(HifzSession? source)
        {
            // Guards instances built with the parameterless constructor.
            if (_studentService is null || _teacherService is null || _quranReferenceService is null || _settingsService is null || _hifzSessionService is null)
            {
                return;
            }

            Students.Clear();
            var students = await _studentService.GetAllAsync(null, true);
            foreach (var student in students)
            {
                Students.Add(student);
            }

            Teachers.Clear();
            var teachers = await _teacherService.GetAllAsync(null, true);
            foreach (var teacher in teachers)
            {
                Teachers.Add(teacher);
            }

            Surahs.Clear();
            var surahs = await _quranReferenceService.GetSurahsAsync();
            foreach (var surah in surahs)
            {
                Surahs.Add(surah);
            }

            // Error type ids already on the source session, used to pre-check the matching
            // options. A new session gets an empty set.
            var selectedErrors = source?.TajweedErrors.Select(error => error.TajweedErrorTypeId).ToHashSet() ?? [];
            TajweedErrors.Clear();
            var errorTypes = await _hifzSessionService.GetErrorTypesAsync();
            foreach (var errorType in errorTypes)
            {
                TajweedErrors.Add(new TajweedErrorOptionViewModel(errorType, selectedErrors.Contains(errorType.Id)));
            }

            if (source is null)
            {
                // A new session selects the first item of each list, or null if that list is
                // empty, and takes its qira'ah from settings. All other fields keep their initial
                // values.
                var settings = await _settingsService.GetAsync();
                SelectedStudent = Students.FirstOrDefault();
                SelectedTeacher = Teachers.FirstOrDefault();
                SelectedSurah = Surahs.FirstOrDefault();
                QiraAh = settings.DefaultQiraAh;
                return;
            }

            Id = source.Id;
            // Falls back to the entity's own navigation object when the id is not among the loaded
            // students. Surahs have no such fallback and stay null if the number is not found.
            SelectedStudent = Students.FirstOrDefault(s => s.Id == source.StudentId) ?? source.Student;
            SelectedTeacher = Teachers.FirstOrDefault(t => t.Id == source.TeacherId) ?? source.Teacher;
            SelectedSurah = Surahs.FirstOrDefault(s => s.Number == source.SurahNumber);
            // These are assigned after SelectedSurah, so they replace the clamped values without
            // being clamped themselves.
            FromAyah = source.FromAyah;
            ToAyah = source.ToAyah;
            QiraAh = source.QiraAh;
            Grade = source.Grade;
            // A default (unset) date is shown as today.
            SessionDate = source.SessionDate == default ? DateTime.Today : source.SessionDate;
            Notes = source.Notes;
        }

        public HifzSession ToEntity()
        {
            // A missing student or surah becomes id 0, surah number 0 and an empty name, while
            // TeacherId may stay null. Only checked error options become rows, each carrying just
            // the type id.
            return new HifzSession
            {
                Id = Id,
                StudentId = SelectedStudent?.Id ?? 0,
                TeacherId = SelectedTeacher?.Id,
                SurahNumber = SelectedSurah?.Number ?? 0,
                SurahName = SelectedSurah?.NameArabic ?? string.Empty,
                FromAyah = FromAyah,
                ToAyah = ToAyah,
                QiraAh = QiraAh,
                Grade = Grade,
                SessionDate = SessionDate,
                Notes = Notes.Trim(),
                TajweedErrors = TajweedErrors
                    .Where(e => e.IsSelected)
                    .Select(e => new HifzSessionTajweedError { TajweedErrorTypeId = e.Id })
                    .ToList()
            };
        }

        /// <summary>
        /// The teacher is optional. For a 7-ayah surah, the range 3–7 passes, while 3–8 and 5–4
        /// fail.
        /// </summary>
        public bool IsValid =>
            SelectedStudent is not null &&
            SelectedSurah is not null &&
            FromAyah >= 1 &&
            ToAyah >= FromAyah &&
            ToAyah <= SelectedSurah.AyahCount;
    }
}
