/*
 * Walks through the school's everyday services, with a fresh host for each test. It covers sign-in
 * and passwords, students, teachers, classes and enrolment, attendance, hifz and memorisation
 * records, and settings. Tests sign in with a role first because the services check the current
 * user. Many tests read results back through a service taken from the host again. The last two
 * tests show the gates on writes: role checks refuse a teacher, and a read-only licence state
 * refuses every write while sign-in and reads go on.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Domain.Licensing;
using Madrasati.Services.Attendance;
using Madrasati.Services.Auth;
using Madrasati.Services.Classes;
using Madrasati.Services.Hifz;
using Madrasati.Services.Memorization;
using Madrasati.Services.Quran;
using Madrasati.Services.Security;
using Madrasati.Services.Settings;
using Madrasati.Services.Students;
using Madrasati.Services.Teachers;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Tests;

/// <summary>
/// The school's daily jobs, each through the services as AddServices registers them.
/// </summary>
public sealed class SchoolJobsTests
{
    [Fact]
    public async Task Users_sign_in_are_created_and_change_or_reset_their_password()
    {
        await using var host = await ServiceHost.StartAsync();
        var auth = host.Get<IAuthService>();

        // First run: nobody is signed in yet.
        Assert.True(await auth.CreateUserAsync("sara", "first-pass", "Sara", UserRole.Admin));
        // A username that is already taken is refused, whatever the other details.
        Assert.False(await auth.CreateUserAsync("sara", "other", "Another Sara", UserRole.Viewer));
        // A wrong password returns null rather than throwing.
        Assert.Null(await auth.LoginAsync("sara", "wrong"));

        // A successful sign-in stamps LastLoginAt and makes the returned user the host's current
        // user.
        var user = await auth.LoginAsync("sara", "first-pass");
        Assert.NotNull(user?.LastLoginAt);
        Assert.Same(user, host.Get<ICurrentUserContext>().User);
        // The stored hash verifies against the plain password.
        Assert.True(PasswordHasher.Verify("first-pass", user!.PasswordHash));

        // Changing the password requires the current one.
        Assert.False(await auth.ChangePasswordAsync(user.Id, "wrong", "second-pass"));
        Assert.True(await auth.ChangePasswordAsync(user.Id, "first-pass", "second-pass"));
        // The old password stops working at once.
        Assert.Null(await auth.LoginAsync("sara", "first-pass"));
        // A reset by username needs no old password; an unknown name returns false.
        Assert.True(await auth.ResetPasswordByUsernameAsync("sara", "third-pass"));
        Assert.False(await auth.ResetPasswordByUsernameAsync("nobody", "x"));
        Assert.NotNull(await auth.LoginAsync("sara", "third-pass"));

        var db = host.Get<AppDbContext>();
        (await db.Users.SingleAsync()).IsActive = false;
        await db.SaveChangesAsync();
        // An inactive user is refused even with the right password.
        Assert.Null(await host.Get<IAuthService>().LoginAsync("sara", "third-pass"));
    }

    [Fact]
    public async Task Students_are_added_edited_searched_paged_with_classes_deactivated_and_deleted()
    {
        await using var host = await ServiceHost.StartAsync();
        // A receptionist adds the students; the class is added after switching to administrator.
        host.SignIn(UserRole.Receptionist, username: "reception");
        var students = host.Get<IStudentService>();
        var omar = await host.AddStudentAsync("Omar", "Haddad");
        var amina = await host.AddStudentAsync("Amina", "Bakri", Gender.Female);
        host.SignIn(UserRole.Admin);
        var schoolClass = await host.AddClassAsync("Al-Fatiha", null, omar);

        omar.ParentName = "Youssef";
        Assert.True(await students.UpdateAsync(omar));
        // The change is read back through a service taken from the host again.
        Assert.Equal("Youssef", (await host.Get<IStudentService>().GetByIdAsync(omar.Id))!.ParentName);
        // The search matches part of the parent's name in any case.
        Assert.Equal([omar.Id], (await students.GetAllAsync("youss")).Select(s => s.Id));

        var page = await students.GetPageWithClassesAsync();
        // Both students count, and only Omar has a class.
        Assert.Equal(2, page.TotalCount);
        Assert.Equal(["Al-Fatiha"], page.Items.Single(i => i.Student.Id == omar.Id).Classes.Select(c => c.Name));
        Assert.Empty(page.Items.Single(i => i.Student.Id == amina.Id).Classes);
        Assert.Equal([schoolClass.Id], (await students.GetEnrolledClassesAsync(omar.Id)).Select(c => c.Id));

        Assert.True(await students.SetActiveAsync(amina.Id, false));
        // GetPageAsync counts active students only, while GetAllAsync with activeOnly false still
        // lists both.
        Assert.Equal(1, (await students.GetPageAsync()).TotalCount);
        Assert.Equal(2, (await students.GetAllAsync(activeOnly: false)).Count);
        Assert.True(await students.SetActiveAsync(amina.Id, true));
        // Once deleted, the student is no longer found by id.
        Assert.True(await students.DeleteAsync(amina.Id));
        Assert.Null(await host.Get<IStudentService>().GetByIdAsync(amina.Id));
    }

    [Fact]
    public async Task Teachers_are_added_edited_searched_and_deleted()
    {
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        var teachers = host.Get<ITeacherService>();
        var bilal = await teachers.AddAsync(new Teacher { FirstName = "Bilal", LastName = "Saleh", Specialization = "Tajweed" });
        await teachers.AddAsync(new Teacher { FirstName = "Huda", LastName = "Nasser", Specialization = "Hifz" });

        bilal.Phone = "0661112233";
        Assert.True(await teachers.UpdateAsync(bilal));
        Assert.Equal("0661112233", (await host.Get<ITeacherService>().GetByIdAsync(bilal.Id))!.Phone);
        // The search matches part of the specialization.
        Assert.Equal(["Bilal"], (await teachers.GetAllAsync("tajw")).Select(t => t.FirstName));

        Assert.True(await teachers.DeleteAsync(bilal.Id));
        Assert.Equal(["Huda"], (await host.Get<ITeacherService>().GetAllAsync()).Select(t => t.FirstName));
    }

    [Fact]
    public async Task A_teacher_sees_only_the_students_and_classes_of_their_own_classes()
    {
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        var mine = await host.Get<ITeacherService>().AddAsync(new Teacher { FirstName = "Bilal" });
        var other = await host.Get<ITeacherService>().AddAsync(new Teacher { FirstName = "Huda" });
        var omar = await host.AddStudentAsync("Omar");
        var amina = await host.AddStudentAsync("Amina");
        // Each class gets its own teacher and one student.
        var ownClass = await host.AddClassAsync("Own", mine.Id, omar);
        var otherClass = await host.AddClassAsync("Other", other.Id, amina);

        // Signed in under Bilal's teacher id, the teacher sees only Omar and the Own class.
        host.SignIn(UserRole.Teacher, mine.Id, "teacher1");
        Assert.Equal([omar.Id], (await host.Get<IStudentService>().GetAllAsync()).Select(s => s.Id));
        // A student or class outside the teacher's own classes reads as null or empty rather than
        // throwing.
        Assert.Null(await host.Get<IStudentService>().GetByIdAsync(amina.Id));
        Assert.Equal([ownClass.Id], (await host.Get<IClassService>().GetAllAsync()).Select(c => c.Id));
        Assert.Null(await host.Get<IClassService>().GetByIdAsync(otherClass.Id));
        Assert.Empty(await host.Get<IClassService>().GetEnrolledStudentsAsync(otherClass.Id));
    }

    [Fact]
    public async Task Classes_are_managed_and_enrolment_keeps_one_row_per_class_and_student()
    {
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        var classes = host.Get<IClassService>();
        var omar = await host.AddStudentAsync("Omar", "Haddad");
        var amina = await host.AddStudentAsync("Amina", "Bakri");
        var schoolClass = await classes.AddAsync(new SchoolClass { Name = "Al-Baqara", Level = "2", Schedule = "Sat 9:00" });
        var spare = await classes.AddAsync(new SchoolClass { Name = "Spare" });

        // The update object carries only Id, Name and Level, and the new name and level are
        // stored.
        Assert.True(await classes.UpdateAsync(new SchoolClass { Id = schoolClass.Id, Name = "Al-Baqara A", Level = "3" }));
        Assert.Equal("3", (await host.Get<IClassService>().GetByIdAsync(schoolClass.Id))!.Level);
        Assert.Equal(["Al-Baqara A"], (await classes.GetAllAsync("baqara")).Select(c => c.Name));

        Assert.True(await classes.EnrollStudentAsync(schoolClass.Id, omar.Id));
        // A second enrolment of the same student in the same class is refused.
        Assert.False(await classes.EnrollStudentAsync(schoolClass.Id, omar.Id));
        Assert.Equal([omar.Id], (await classes.GetEnrolledStudentsAsync(schoolClass.Id)).Select(s => s.Id));
        // Available students are those not enrolled in the class; here that is Amina.
        Assert.Equal([amina.Id], (await classes.GetAvailableStudentsAsync(schoolClass.Id)).Select(s => s.Id));

        Assert.True(await classes.RemoveEnrollmentAsync(schoolClass.Id, omar.Id));
        // Removing the same enrolment again returns false.
        Assert.False(await classes.RemoveEnrollmentAsync(schoolClass.Id, omar.Id));
        Assert.Empty(await classes.GetEnrolledStudentsAsync(schoolClass.Id));
        // After the removal, both students are available again.
        Assert.Equal(2, (await classes.GetAvailableStudentsAsync(schoolClass.Id)).Count);
        Assert.True(await classes.EnrollStudentAsync(schoolClass.Id, omar.Id));
        // Re-enrolling leaves one active row for the pair, not a second row.
        var rows = await host.Get<AppDbContext>().ClassEnrollments.Where(e => e.StudentId == omar.Id).ToListAsync();
        Assert.True(Assert.Single(rows).IsActive);

        // A class with enrolments and a fee plan is deleted; the plan stays without a class.
        Assert.True(await classes.EnrollStudentAsync(spare.Id, amina.Id));
        var db = host.Get<AppDbContext>();
        // The plan is added straight to the database, without going through the finance service.
        db.FeeStructures.Add(new FeeStructure { Name = "Monthly", SchoolClassId = spare.Id, Amount = 1000 });
        await db.SaveChangesAsync();
        Assert.True(await classes.DeleteAsync(spare.Id));
        // The deleted class is gone even from the list that includes inactive classes.
        Assert.Equal([schoolClass.Id], (await classes.GetAllAsync(activeOnly: false)).Select(c => c.Id));
        // The plan survives with its class link set to null.
        Assert.Null((await host.Get<AppDbContext>().FeeStructures.SingleAsync()).SchoolClassId);
    }

    [Fact]
    public async Task Attendance_of_a_class_day_is_saved_read_back_and_summed()
    {
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        var omar = await host.AddStudentAsync("Omar", "A");
        var amina = await host.AddStudentAsync("Amina", "B");
        var bilal = await host.AddStudentAsync("Bilal", "C");
        var schoolClass = await host.AddClassAsync("Al-Fatiha", null, omar, amina, bilal);
        var attendance = host.Get<IAttendanceService>();
        // The time is 10:00 today, yet reading by the bare date below still finds the day's
        // records.
        var today = DateTime.Today.AddHours(10);

        var saved = await attendance.SaveAsync(schoolClass.Id, today,
        [
            new AttendanceEntry(omar, AttendanceStatus.Present),
            new AttendanceEntry(amina, AttendanceStatus.Absent, "ill"),
            new AttendanceEntry(bilal, AttendanceStatus.None)
        ]);
        // Only two entries count as saved; Bilal's None entry does not.
        Assert.Equal(2, saved);

        var day = await host.Get<IAttendanceService>().GetForClassDateAsync(schoolClass.Id, DateTime.Today);
        // Reading the day returns all three enrolled students, with Bilal still listed as None.
        Assert.Equal([AttendanceStatus.Present, AttendanceStatus.Absent, AttendanceStatus.None], day.Select(e => e.Status));
        Assert.Equal("ill", day[1].Notes);
        // The summary reflects one Present, one Absent and one None among three students.
        Assert.Equal(new AttendanceSummary(1, 1, 0, 0, 1, 3), await attendance.GetSummaryAsync(schoolClass.Id, DateTime.Today));
        // Only Omar counts as present today.
        Assert.Equal(1, await attendance.GetPresentTodayCountAsync());
    }

    [Fact]
    public async Task Hifz_sessions_with_tajweed_errors_memorisation_and_surahs()
    {
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        var omar = await host.AddStudentAsync("Omar");
        var hifz = host.Get<IHifzSessionService>();
        var errorTypes = await hifz.GetErrorTypesAsync();
        // The error types already exist in a new database, and the test needs at least two of
        // them.
        Assert.True(errorTypes.Count >= 2);
        var surahs = host.Get<IQuranReferenceService>();
        // All 114 surahs are listed, and number 115 gives null.
        Assert.Equal(114, (await surahs.GetSurahsAsync()).Count);
        var baqara = (await surahs.GetSurahAsync(2))!;
        Assert.Null(await surahs.GetSurahAsync(115));

        // Builds a session on verses 1 to 5 of Al-Baqara, with one error row for each type id
        // given.
        HifzSession Session(HifzSessionGrade grade, params int[] errorTypeIds) => new()
        {
            StudentId = omar.Id, SurahNumber = baqara.Number, SurahName = baqara.NameArabic, FromAyah = 1, ToAyah = 5,
            Grade = grade, SessionDate = DateTime.Today,
            TajweedErrors = errorTypeIds.Select(id => new HifzSessionTajweedError { TajweedErrorTypeId = id }).ToList()
        };
        var first = await hifz.AddAsync(Session(HifzSessionGrade.Good, errorTypes[0].Id, errorTypes[1].Id));
        var second = await hifz.AddAsync(Session(HifzSessionGrade.Excellent, errorTypes[0].Id));

        // An update with a new object that carries first.Id replaces the grade and the error list,
        // so two errors become one.
        var edited = Session(HifzSessionGrade.NeedsWork, errorTypes[1].Id);
        edited.Id = first.Id;
        Assert.True(await host.Get<IHifzSessionService>().UpdateAsync(edited));
        var reread = (await host.Get<IHifzSessionService>().GetByIdAsync(first.Id))!;
        Assert.Equal(HifzSessionGrade.NeedsWork, reread.Grade);
        Assert.Equal([errorTypes[1].Id], reread.TajweedErrors.Select(e => e.TajweedErrorTypeId));

        // Searching by the surah's transliterated name finds both sessions.
        Assert.Equal(2, (await hifz.GetRecentAsync(baqara.NameTransliteration)).Count);
        // After the edit, one session is NeedsWork and one is Excellent.
        Assert.Equal(new HifzSessionSummary(2, 1, 0, 1), await hifz.GetSummaryAsync());
        var stats = await hifz.GetTajweedErrorStatsAsync();
        // Two error rows remain, one of each type, so each has 0.5: a fraction, not a percent.
        Assert.Equal([0.5, 0.5], stats.Select(s => s.Percentage));
        Assert.True(await hifz.DeleteAsync(second.Id));
        Assert.Equal([first.Id], (await hifz.GetRecentAsync()).Select(s => s.Id));

        var memorization = host.Get<IMemorizationService>();
        var record = await memorization.AddAsync(new MemorizationRecord
        {
            StudentId = omar.Id, SurahNumber = 1, SurahName = "الفاتحة", FromAyah = 1, ToAyah = 7,
            Status = MemorizationStatus.Learning, MemorizedOn = DateTime.Today
        });
        // The second record has neither a surah name nor a date.
        await memorization.AddAsync(new MemorizationRecord { StudentId = omar.Id, SurahNumber = 114, FromAyah = 1, ToAyah = 6, Status = MemorizationStatus.Mastered });
        record.Status = MemorizationStatus.Memorized;
        Assert.True(await memorization.UpdateAsync(record));
        // The summary after the update covers two records, one Memorized and one Mastered.
        Assert.Equal(new MemorizationSummary(2, 0, 0, 1, 0, 1, 0), await host.Get<IMemorizationService>().GetSummaryAsync());
        Assert.Equal(2, (await memorization.GetAllAsync()).Count);
        Assert.True(await memorization.DeleteAsync(record.Id));
        Assert.Single(await host.Get<IMemorizationService>().GetAllAsync());
    }

    [Fact]
    public async Task School_settings_are_read_saved_and_mark_the_first_run()
    {
        await using var host = await ServiceHost.StartAsync();
        var settings = host.Get<ISettingsService>();
        // A new database is on its first run.
        Assert.True(await settings.IsFirstRunAsync());

        var row = await settings.GetAsync();
        row.SchoolName = "Dar Al-Quran";
        // Saved through another instance, as the settings pages do.
        await host.Get<ISettingsService>().SaveAsync(row);
        await settings.SetLanguageAsync(AppLanguage.French);
        await host.Get<ISettingsService>().SetDefaultQiraAhAsync(QiraAh.Hafs);
        // Marking setup complete ends the first run.
        await settings.MarkSetupCompleteAsync();

        var stored = await host.Get<ISettingsService>().GetAsync();
        Assert.Equal(("Dar Al-Quran", AppLanguage.French, QiraAh.Hafs), (stored.SchoolName, stored.Language, stored.DefaultQiraAh));
        Assert.False(await settings.IsFirstRunAsync());
        // All of these saves change one settings row; none adds a second.
        Assert.Equal(1, await host.Get<AppDbContext>().AppSettings.CountAsync());
    }

    [Fact]
    public async Task Administrator_only_operations_are_refused_to_a_teacher()
    {
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Teacher, null, "teacher1");

        // Adding a class, adding a teacher and creating an academic year each throw
        // UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<IClassService>().AddAsync(new SchoolClass { Name = "X" }));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<ITeacherService>().AddAsync(new Teacher { FirstName = "X" }));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<AcademicYears.IAcademicYearService>().CreateYearAsync("2031"));
        // Changing a student's active flag does not throw; it returns false.
        Assert.False(await host.Get<IStudentService>().SetActiveAsync(1, false));
        // None of the refused calls wrote a class.
        Assert.Empty(await host.Get<AppDbContext>().Classes.ToListAsync());
    }

    [Fact]
    public async Task Writes_are_refused_while_the_licence_is_read_only_but_sign_in_still_works()
    {
        await using var host = await ServiceHost.StartAsync();
        // The user and the student are created while writes are still allowed.
        await host.Get<IAuthService>().CreateUserAsync("sara", "pass", "Sara", UserRole.Admin);
        host.SignIn(UserRole.Admin);
        var omar = await host.AddStudentAsync("Omar");
        await host.Get<ISettingsService>().GetAsync();
        // Sets the shared access state to read-only with a reason.
        host.Get<ILicenseAccessStateUpdater>().Update(true, "Licence expired");

        // Each write throws LicenseReadOnlyException with that reason as its message, across
        // students, classes, settings and hifz.
        var refused = await Assert.ThrowsAsync<LicenseReadOnlyException>(() => host.AddStudentAsync("Amina"));
        Assert.Equal("Licence expired", refused.Message);
        await Assert.ThrowsAsync<LicenseReadOnlyException>(() => host.Get<IClassService>().AddAsync(new SchoolClass { Name = "X" }));
        await Assert.ThrowsAsync<LicenseReadOnlyException>(() => host.Get<ISettingsService>().SetLanguageAsync(AppLanguage.English));
        await Assert.ThrowsAsync<LicenseReadOnlyException>(() => host.Get<IHifzSessionService>().AddAsync(
            new HifzSession { StudentId = omar.Id, SurahNumber = 1, FromAyah = 1, ToAyah = 7 }));

        // Sign-in still succeeds, and reads still return the student added earlier.
        Assert.NotNull(await host.Get<IAuthService>().LoginAsync("sara", "pass"));
        Assert.Single(await host.Get<IStudentService>().GetAllAsync());
    }
}
