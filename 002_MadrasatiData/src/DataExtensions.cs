using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.Data;

public static partial class DataExtensions
{
    public static IServiceCollection AddDataLayer(this IServiceCollection services, string dbPath)
    {
        services.AddDbContext<AppDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}"),
            ServiceLifetime.Transient, ServiceLifetime.Scoped);
        return services;
    }

    public static async Task MigrateDatabaseAsync(this IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // Migrations run before the schema repairs and column checks, so those steps always see
        // the tables the migrations create.
        await db.Database.MigrateAsync();
        await RepairSchemaAsync(db);
        await RepairUserSchemaAsync(db);

        // Each settings column is added only when absent; NOT NULL needs the empty-string default
        // so existing rows stay valid when the column is added.
        await EnsureColumnAsync(db, "AppSettings", "BackupFolder", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(db, "AppSettings", "SchoolAddress", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(db, "AppSettings", "SchoolPhone", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(db, "AppSettings", "SchoolEmail", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(db, "AppSettings", "PrincipalName", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(db, "AppSettings", "AcademicYearLabel", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(db, "AppSettings", "DefaultCity", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(db, "AppSettings", "DefaultCountry", "TEXT NOT NULL DEFAULT ''");

    }

    /// <summary>
    /// Status reporting is optional: a null callback makes this a no-op.
    /// </summary>
    private static async Task ReportAsync(Func<string, Task>? reportStatus, string resourceKey)
    {
        if (reportStatus is not null)
            await reportStatus(resourceKey);
    }

    /// <summary>
    /// Order matters: profiles, classes and enrollments are created before the steps that build
    /// activity and users on top of them.
    /// </summary>
    public static async Task SeedDevelopmentSampleDataAsync(this AppDbContext db)
    {
        await SeedTestStudentsAsync(db);
        await EnsureLargeTestDataAsync(db);
        await EnsureCompactTestDataAsync(db);
        await EnsureRichTestActivityAsync(db);
        await EnsureTestUsersAsync(db);

    }


    /// <summary>
    /// Tops up to fixed totals instead of inserting a fixed batch, so repeated runs converge on 200
    /// students, 100 teachers and 50 classes. Rows are recognised only by the marker text in Notes;
    /// editing that text makes them look new.
    /// </summary>
    private static async Task EnsureLargeTestDataAsync(AppDbContext db)
    {
        var today = DateTime.Today;

        string[] firstNamesMale =
        [
            "أحمد", "محمد", "ياسين", "عبد الرحمن", "أيوب", "أنس", "بلال", "حمزة",
            "إلياس", "إسحاق", "مصطفى", "عمر", "آدم", "سليم", "طارق"
        ];

        string[] firstNamesFemale =
        [
            "مريم", "آمنة", "خديجة", "سارة", "حفصة", "لينا", "رانية", "نور", "زينب",
            "صفية", "فاطمة", "أسماء", "سمية", "خولة", "نوال"
        ];

        string[] lastNames =
        [
            "بن يوسف", "قاسمي", "براهيمي", "حميدي", "مرابط", "زروقي", "طالبي",
            "شريفي", "مباركي", "سعدي", "بلحاج", "عمراني", "بوعلام", "حداد", "نصيري",
            "كرومي", "سليماني", "بن عيسى", "موساوي", "بن سالم"
        ];

        string[] specializations =
        [
            "تحفيظ القرآن", "أحكام التجويد", "مراجعة الحفظ", "تصحيح التلاوة",
            "رواية ورش", "رواية حفص", "تلقين الصغار", "القاعدة النورانية"
        ];

        // Add students up to 200
        var studentCount = await db.Students.CountAsync(s => s.Notes.Contains("DEV_TEST_PROFILE"));
        // Loop indices continue from the existing count, so names, ages and phones follow the same
        // cycle as a fresh run. Example: i = 9 gives a female student born 7 + 1 = 8 years and 9
        // months ago.
        for (var i = studentCount; i < 200; i++)
        {
            // Even indices are male and odd female, so each gender walks its own name list in
            // step.
            var isFemale = i % 2 == 1;
            db.Students.Add(new Student
            {
                FirstName = isFemale ? firstNamesFemale[i % firstNamesFemale.Length] : firstNamesMale[i % firstNamesMale.Length],
                LastName = lastNames[i % lastNames.Length],
                DateOfBirth = today.AddYears(-7 - (i % 8)).AddMonths(-(i % 12)),
                Gender = isFemale ? Gender.Female : Gender.Male,
                ParentName = (isFemale ? "ولي أمر الطالبة " : "ولي أمر الطالب ") + (i + 1),
                ParentPhone = $"05{50 + (i % 49):00} {10 + (i % 90):00} {20 + (i % 70):00} {30 + (i % 60):00}",
                EnrollmentDate = today.AddDays(-(i % 24)),
                IsActive = true,
                Notes = "DEV_TEST_PROFILE"
            });
        }

        // Add teachers up to 100
        var teacherCount = await db.Teachers.CountAsync(t => t.Notes.Contains("DEV_TEST_PROFILE"));
        // Last names are shifted by 3 so a teacher at index i doesn't share the surname of student
        // i.
        for (var i = teacherCount; i < 100; i++)
        {
            var isFemale = i % 2 == 1;
            db.Teachers.Add(new Teacher
            {
                FirstName = isFemale ? firstNamesFemale[i % firstNamesFemale.Length] : firstNamesMale[i % firstNamesMale.Length],
                LastName = lastNames[(i + 3) % lastNames.Length],
                Gender = isFemale ? Gender.Female : Gender.Male,
                Phone = $"05{40 + (i % 50):00} {11 + (i % 80):00} {22 + (i % 70):00} {33 + (i % 60):00}",
                Email = $"teacher{i + 1:000}@school.example",
                Specialization = specializations[i % specializations.Length],
                JoinDate = today.AddMonths(-(i % 18)),
                IsActive = true,
                Notes = "DEV_TEST_PROFILE"
            });
        }

        // Clean up prior generated test activity
        db.MemorizationRecords.RemoveRange(db.MemorizationRecords.Where(r => r.Notes.Contains("DEV_TEST_ACTIVITY")));
        // Old generated activity is removed before new activity is seeded, so records from earlier
        // runs don't pile up.
        db.HifzSessions.RemoveRange(db.HifzSessions.Where(s => s.Notes.Contains("DEV_TEST_ACTIVITY")));
        db.AttendanceRecords.RemoveRange(db.AttendanceRecords.Where(a => a.Notes.Contains("DEV_TEST_ACTIVITY")));
        db.Payments.RemoveRange(db.Payments.Where(p => p.Notes.Contains("DEV_TEST_ACTIVITY")));
        await db.SaveChangesAsync();

        // Add classes up to 50
        var teachers = await db.Teachers
            .Where(t => t.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(t => t.Id)
            .ToListAsync();

        // Teachers are read in Id order so the round-robin assignment below is repeatable; with no
        // teachers, classes get no teacher.
        var classCount = await db.Classes.CountAsync(c => c.Notes.Contains("DEV_TEST_PROFILE"));
        for (var i = classCount; i < 50; i++)
        {
            db.Classes.Add(new SchoolClass
            {
                Name = $"حلقة اختبار {i + 1:00}",
                Level = new[] { "تمهيدي", "مبتدئ", "متوسط", "متقدم" }[i % 4],
                Schedule = new[] { "الأحد والثلاثاء 17:00", "الاثنين والأربعاء 18:00", "السبت 10:00", "الخميس 16:30" }[i % 4],
                TeacherId = teachers.Count == 0 ? null : teachers[i % teachers.Count].Id,
                IsActive = true,
                Notes = "DEV_TEST_PROFILE"
            });
        }

        // Saving here gives the new classes their Ids before enrollments refer to them.
        await db.SaveChangesAsync();

        // Assign students to classes
        var students = await db.Students
            .Where(s => s.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(s => s.Id)
            .ToListAsync();

        var classes = await db.Classes
            .Where(c => c.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(c => c.Id)
            .ToListAsync();

        // Only students with no enrollment at all get one, so a rerun never doubles a student's
        // enrollments.
        var alreadyEnrolledIds = (await db.ClassEnrollments
            .Where(e => students.Select(s => s.Id).Contains(e.StudentId))
            .Select(e => e.StudentId)
            .Distinct()
            .ToListAsync()).ToHashSet();

        for (var i = 0; i < students.Count; i++)
        {
            // With no classes, enrollment is skipped rather than dividing by zero in the modulo.
            if (alreadyEnrolledIds.Contains(students[i].Id) || classes.Count == 0)
                continue;

            // Students are spread round-robin over classes: 200 students in 50 classes gives 4 per
            // class.
            db.ClassEnrollments.Add(new ClassEnrollment
            {
                StudentId = students[i].Id,
                SchoolClassId = classes[i % classes.Count].Id,
                EnrollmentDate = today,
                IsActive = true
            });
        }

        await db.SaveChangesAsync();
    }
}
