/*
 * Sets up and maintains the application's SQLite database through EF Core, and fills it with
 * development sample data. AddDataLayer registers the context, and MigrateDatabaseAsync applies
 * migrations and then adds any tables, indexes and columns that are still absent.
 * WarmupCachesAsync runs the main list queries once and passes progress keys to an optional
 * callback. The sample-data path runs in a fixed order: it creates tagged students, teachers and
 * classes, grows them to a large set, trims them back to a compact one, then adds activity rows
 * and turns dev accounts on. Generated rows are found again only through marker text in their
 * Notes column, which later runs and CleanupTestDataAsync select on.
 */
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.Data;

public static partial class DataExtensions
{
    /// <summary>
    /// The password of every account that EnsureTestUsersAsync creates.
    /// </summary>
    public const string DevTestPassword = "Madrasati@2024";

    /// <summary>
    /// Registers AppDbContext against a SQLite file whose path becomes the Data Source value of the
    /// connection string exactly as given.
    /// </summary>
    public static IServiceCollection AddDataLayer(this IServiceCollection services, string dbPath)
    {
        // The first lifetime applies to the context and the second to its DbContextOptions. With
        // Transient, two services resolved from one scope each get their own context and do not
        // share a change tracker.
        services.AddDbContext<AppDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}"),
            ServiceLifetime.Transient, ServiceLifetime.Scoped);
        return services;
    }

    /// <summary>
    /// Brings a new or existing database file up to the current model. Migrations run first, and
    /// the repair steps after them only add what is still absent. On a file the migrations already
    /// completed, each repair does nothing, so a second call changes nothing.
    /// </summary>
    public static async Task MigrateDatabaseAsync(this IServiceProvider services)
    {
        // The scope owns the context and disposes it, together with its connection, when the
        // method returns.
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        await db.Database.MigrateAsync();
        // Table repair runs before the user column step because that column references Teachers,
        // which the repair may have just created.
        await RepairSchemaAsync(db);
        await RepairUserSchemaAsync(db);

        // Each AppSettings column is NOT NULL with an empty-string default. SQLite rejects ADD
        // COLUMN for a NOT NULL column that lacks a non-null default, and existing settings rows
        // receive the empty string. When the table already has a column, its call returns early.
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
    /// Creates the model's tables, with their indexes, that the file still lacks once its
    /// migrations have run. Tables that exist are left as they are.
    /// </summary>
    private static async Task RepairSchemaAsync(AppDbContext db)
    {
        // Reads every table name in the file. EF Core's scalar SqlQueryRaw expects its single
        // result column to be named Value, hence the alias. The case-insensitive set matches
        // SQLite, which compares table names without regard to case.
        var existingTables = (await db.Database
            .SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'")
            .ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Diffing the model against a null source yields the operations that would build the whole
        // schema from nothing: one CreateTableOperation per table, plus index creates and other
        // operations.
        var model = db.GetService<IDesignTimeModel>().Model.GetRelationalModel();
        // Keeps only creates for absent tables and the indexes declared on those tables; indexes
        // on existing tables and every other kind of operation are dropped. For example, if only
        // Users is absent, the list holds the Users create plus the Users indexes.
        var missing = db.GetService<IMigrationsModelDiffer>()
            .GetDifferences(null, model)
            .Where(operation => operation switch
            {
                CreateTableOperation table => !existingTables.Contains(table.Name),
                CreateIndexOperation index => !existingTables.Contains(index.Table),
                _ => false
            })
            .ToList();
        // When every model table already exists, no SQL is generated or run.
        if (missing.Count == 0)
            return;

        // The generator turns the kept operations into SQLite commands, run one by one with no
        // explicit transaction around them. If a command fails, tables created by earlier commands
        // stay in place.
        foreach (var command in db.GetService<IMigrationsSqlGenerator>().Generate(missing, db.Model))
            await db.Database.ExecuteSqlRawAsync(command.CommandText);
    }

    /// <summary>
    /// Accounts from before teachers could sign in have no teacher link: the column and its
    /// index are added, and those accounts keep a null link.
    /// </summary>
    private static async Task RepairUserSchemaAsync(AppDbContext db)
    {
        // SQLite requires a NULL default when ADD COLUMN carries a REFERENCES clause and foreign
        // keys are enforced, which a nullable column with no DEFAULT satisfies. While foreign keys
        // are enforced, deleting the referenced teacher clears the link instead of failing.
        await EnsureColumnAsync(db, "Users", "TeacherId", "INTEGER NULL REFERENCES Teachers (Id) ON DELETE SET NULL");
        // IF NOT EXISTS makes this step repeatable. An index that migrations already created under
        // this name is left as it is.
        await db.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Users_TeacherId ON Users (TeacherId)");
    }

    /// <summary>
    /// Adds the column, with the given type, constraints and default, only when the table lacks
    /// it. Table and column are names written in this class, never user input.
    /// </summary>
    private static async Task EnsureColumnAsync(AppDbContext db, string table, string column, string definition)
    {
        var present = await db.Database
            .SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM pragma_table_info({0}) WHERE name = {1}", table, column)
            .SingleAsync();
        if (present > 0)
            return;

        // Table and column are quoted as identifiers, and the definition is appended raw, carrying
        // type, nullability, default and any REFERENCES clause. Example: AppSettings and
        // SchoolPhone give ALTER TABLE "AppSettings" ADD COLUMN "SchoolPhone" TEXT NOT NULL
        // DEFAULT ''.
        var alter = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {definition}";
        await db.Database.ExecuteSqlRawAsync(alter);
    }

    /// <summary>
    /// Passes a resource key to the optional progress callback and does nothing when no callback
    /// was given, so WarmupCachesAsync can report without its own null checks.
    /// </summary>
    private static async Task ReportAsync(Func<string, Task>? reportStatus, string resourceKey)
    {
        if (reportStatus is not null)
            await reportStatus(resourceKey);
    }

    /// <summary>
    /// Fills the database with tagged sample data, and the order matters. The first step creates 20
    /// students, 5 teachers and 5 classes only when none are tagged yet. The next grows them to
    /// 200, 100 and 50 and wipes rows marked DEV_TEST_ACTIVITY. The compact step deletes all but
    /// the first 20, 5 and 5 by Id and rewrites their fields and enrollments. Activity and accounts
    /// come last, built on what remains. Each run ends in the same shape, while the rows above
    /// those counts are created and deleted again.
    /// </summary>
    public static async Task SeedDevelopmentSampleDataAsync(this AppDbContext db)
    {
        // Runs even when tagged students already exist, because only its own insert is guarded and
        // it still calls the teacher and class seeding.
        await SeedTestStudentsAsync(db);
        await EnsureLargeTestDataAsync(db);
        await EnsureCompactTestDataAsync(db);
        await EnsureRichTestActivityAsync(db);
        // Accounts come last, so teacher1 to teacher5 link to teachers that survived the compact
        // step.
        await EnsureTestUsersAsync(db);

    }


    /// <summary>
    /// Tops the tagged sets up to 200 students, 100 teachers and 50 classes. It counts the existing
    /// tagged rows, so only the shortfall is added. Every tagged student without any enrollment
    /// gets one class. Generated values come from the loop index modulo the list lengths, so a
    /// given index always yields the same fields.
    /// </summary>
    private static async Task EnsureLargeTestDataAsync(AppDbContext db)
    {
        // Dates are relative to the local day of the run, so ages and enrollment dates shift with
        // it.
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
        // Starting at the existing count continues the indices where earlier rows stopped. With 20
        // tagged students, indices 20 to 199 are added, 180 rows.
        for (var i = studentCount; i < 200; i++)
        {
            // Odd indices become female and even ones male; first names cycle through the list for
            // that gender.
            var isFemale = i % 2 == 1;
            // For i = 9: female, and born 8 years and 9 months before today (7 + 9 % 8 years, 9 %
            // 12 months). The parent phone is 0559 19 29 39, built from the groups 50+9, 10+9,
            // 20+9 and 30+9, and enrollment was 9 days ago. Ages span 7 to 14 years.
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
        // Same pattern as the students: only indices from the current tagged count up to 99 are
        // added.
        for (var i = teacherCount; i < 100; i++)
        {
            var isFemale = i % 2 == 1;
            // Last names use index + 3, so a teacher's last name sits three list places after that
            // of the student with the same index. Index 0 gives phone 0540 11 22 33, email local
            // part teacher001 and a join date of today.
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
        db.HifzSessions.RemoveRange(db.HifzSessions.Where(s => s.Notes.Contains("DEV_TEST_ACTIVITY")));
        db.AttendanceRecords.RemoveRange(db.AttendanceRecords.Where(a => a.Notes.Contains("DEV_TEST_ACTIVITY")));
        db.Payments.RemoveRange(db.Payments.Where(p => p.Notes.Contains("DEV_TEST_ACTIVITY")));
        // This save also writes the students and teachers queued above, so the teacher query below
        // sees them with their Ids. Because marker-tagged activity is removed here,
        // EnsureRichTestActivityAsync later in the same run finds no marked memorization, session
        // or payment rows and builds them all again.
        await db.SaveChangesAsync();

        // Add classes up to 50
        var teachers = await db.Teachers
            .Where(t => t.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(t => t.Id)
            .ToListAsync();

        // Classes are topped up to 50 in the same way, counting only tagged classes.
        var classCount = await db.Classes.CountAsync(c => c.Notes.Contains("DEV_TEST_PROFILE"));
        // Level and schedule repeat every four classes. Teachers are assigned round-robin by Id
        // order, so with 100 teachers class i gets the i-th tagged teacher; with no teachers the
        // class stays unassigned.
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

        // Saving here gives the new classes Ids before the enrollments reference them.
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

        // Students with any enrollment, active or not and in any class, are skipped, so reruns
        // never add a second one. The Contains over the Id list becomes an SQL IN test.
        var alreadyEnrolledIds = (await db.ClassEnrollments
            .Where(e => students.Select(s => s.Id).Contains(e.StudentId))
            .Select(e => e.StudentId)
            .Distinct()
            .ToListAsync()).ToHashSet();

        for (var i = 0; i < students.Count; i++)
        {
            // With no classes there is nothing to enroll into, so every student is skipped.
            if (alreadyEnrolledIds.Contains(students[i].Id) || classes.Count == 0)
                continue;

            // Student i joins class i modulo the class count. With 200 students and 50 classes,
            // student 57 joins class 7 and each class receives four students.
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

    /// <summary>
    /// Compact demo dataset for UI testing (DEV_TEST_PROFILE notes).
    /// </summary>
    private static async Task EnsureCompactTestDataAsync(AppDbContext db)
    {
        var today = DateTime.Today;

        // Keeps the first 20 tagged students, 5 teachers and 5 classes by Id, that is, the
        // earliest-created tagged rows; every other tagged row is deleted below.
        var keepStudentIds = await db.Students
            .Where(s => s.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(s => s.Id)
            .Take(20)
            .Select(s => s.Id)
            .ToListAsync();

        var keepTeacherIds = await db.Teachers
            .Where(t => t.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(t => t.Id)
            .Take(5)
            .Select(t => t.Id)
            .ToListAsync();

        var keepClassIds = await db.Classes
            .Where(c => c.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(c => c.Id)
            .Take(5)
            .Select(c => c.Id)
            .ToListAsync();

        // The Ids are read into lists so the removal queries below can use them as IN lists.
        var removedStudentIds = await db.Students
            .Where(s => s.Notes.Contains("DEV_TEST_PROFILE") && !keepStudentIds.Contains(s.Id))
            .Select(s => s.Id)
            .ToListAsync();

        var removedClassIds = await db.Classes
            .Where(c => c.Notes.Contains("DEV_TEST_PROFILE") && !keepClassIds.Contains(c.Id))
            .Select(c => c.Id)
            .ToListAsync();

        var removedTeacherIds = await db.Teachers
            .Where(t => t.Notes.Contains("DEV_TEST_PROFILE") && !keepTeacherIds.Contains(t.Id))
            .Select(t => t.Id)
            .ToListAsync();

        // Dependent rows of removed students are queued for deletion along with the students. All
        // of them go out in the one save below, where EF Core orders deletes so dependents come
        // before the rows they reference.
        if (removedStudentIds.Count > 0)
        {
            db.MemorizationRecords.RemoveRange(db.MemorizationRecords.Where(r => removedStudentIds.Contains(r.StudentId)));
            db.HifzSessions.RemoveRange(db.HifzSessions.Where(s => removedStudentIds.Contains(s.StudentId)));
            db.AttendanceRecords.RemoveRange(db.AttendanceRecords.Where(a => removedStudentIds.Contains(a.StudentId)));
            db.Payments.RemoveRange(db.Payments.Where(p => removedStudentIds.Contains(p.StudentId)));
            db.ClassEnrollments.RemoveRange(db.ClassEnrollments.Where(e => removedStudentIds.Contains(e.StudentId)));
            db.Students.RemoveRange(db.Students.Where(s => removedStudentIds.Contains(s.Id)));
        }

        if (removedClassIds.Count > 0)
        {
            // Attendance and enrollments that point at removed classes are deleted too, including
            // those of kept students.
            db.AttendanceRecords.RemoveRange(db.AttendanceRecords.Where(a => removedClassIds.Contains(a.SchoolClassId)));
            db.ClassEnrollments.RemoveRange(db.ClassEnrollments.Where(e => removedClassIds.Contains(e.SchoolClassId)));
            db.Classes.RemoveRange(db.Classes.Where(c => removedClassIds.Contains(c.Id)));
        }

        // Removed teachers are detached, not cascaded. Linked accounts are deactivated, and
        // sessions and classes that named them lose the link but remain.
        if (removedTeacherIds.Count > 0)
        {
            // Only IsActive changes here; EnsureTestUsersAsync later reactivates teacher1 to
            // teacher5 and points them at kept teachers.
            foreach (var u in await db.Users.Where(u => u.TeacherId != null && removedTeacherIds.Contains(u.TeacherId.Value)).ToListAsync())
                u.IsActive = false;

            foreach (var s in await db.HifzSessions.Where(s => s.TeacherId != null && removedTeacherIds.Contains(s.TeacherId.Value)).ToListAsync())
                s.TeacherId = null;

            foreach (var c in await db.Classes.Where(c => c.TeacherId != null && removedTeacherIds.Contains(c.TeacherId.Value)).ToListAsync())
                c.TeacherId = null;

            db.Teachers.RemoveRange(db.Teachers.Where(t => removedTeacherIds.Contains(t.Id)));
        }

        // One save applies every deletion and link change queued since the Id lists were read.
        await db.SaveChangesAsync();

        // Kept rows are reloaded in Id order, so the index-based rewrites below land on the same
        // rows on every run.
        var teachers = await db.Teachers.Where(t => keepTeacherIds.Contains(t.Id)).OrderBy(t => t.Id).ToListAsync();
        var students = await db.Students.Where(s => keepStudentIds.Contains(s.Id)).OrderBy(s => s.Id).ToListAsync();
        var classes = await db.Classes.Where(c => keepClassIds.Contains(c.Id)).OrderBy(c => c.Id).ToListAsync();

        var tFirstNames = new[] { "عبد القادر", "فاطمة", "مصطفى", "سمية", "إبراهيم" };
        var tLastNames = new[] { "بن عمار", "زرقان", "بلقاسم", "لعروسي", "قريشي" };
        var tSpec = new[] { "تحفيظ القرآن", "أحكام التجويد", "مراجعة الحفظ", "تصحيح التلاوة", "رواية ورش" };
        // At most five teachers are loaded, matching the five entries in each name array, so index
        // i stays in range. The values equal those SeedTestTeachersAsync writes, apart from the
        // join date, so kept teachers look the same whichever step created them.
        for (var i = 0; i < teachers.Count; i++)
        {
            teachers[i].FirstName = tFirstNames[i];
            teachers[i].LastName = tLastNames[i];
            teachers[i].Gender = i % 2 == 0 ? Gender.Male : Gender.Female;
            teachers[i].Email = $"teacher{i + 1}@madrasati.test";
            // Index i becomes the last digit, giving 0550 11 22 30 to 0550 11 22 34.
            teachers[i].Phone = $"0550 11 22 3{i}";
            teachers[i].Specialization = tSpec[i];
            teachers[i].IsActive = true;
        }

        var maleNames = new[] { "أحمد", "محمد", "ياسين", "عبد الرحمن", "أيوب", "أنس", "بلال", "حمزة", "إلياس", "إسحاق" };
        var femaleNames = new[] { "مريم", "آمنة", "خديجة", "سارة", "حفصة", "لينا", "رانية", "نور", "زينب", "صفية" };
        var familyNames = new[]
        {
            "بن يوسف", "قاسمي", "براهيمي", "حميدي", "مرابط", "زروقي", "طالبي", "شريفي", "مباركي", "سعدي",
            "بلحاج", "عمراني", "بوعلام", "حداد", "نصيري", "كرومي", "سليماني", "بن عيسى", "موساوي", "بن سالم"
        };
        // Up to 20 students are rewritten, with names cycling through ten per gender and twenty
        // family names.
        for (var i = 0; i < students.Count; i++)
        {
            var isFemale = i % 2 == 1;
            students[i].FirstName = isFemale ? femaleNames[i % femaleNames.Length] : maleNames[i % maleNames.Length];
            students[i].LastName = familyNames[i % familyNames.Length];
            students[i].Gender = isFemale ? Gender.Female : Gender.Male;
            students[i].ParentName = (isFemale ? "ولي أمر الطالبة " : "ولي أمر الطالب ") + (i + 1);
            // Unlike the large step, the groups use i directly. i = 19 gives 0569 29 39 49, and
            // since i stays under 20 each group keeps two digits.
            students[i].ParentPhone = $"05{50 + i:00} {10 + i:00} {20 + i:00} {30 + i:00}";
            // Enrollment dates spread over the last 20 days, with student i enrolled i days ago.
            students[i].EnrollmentDate = today.AddDays(-(i % 20));
            students[i].IsActive = true;
        }

        var classNames = new[] { "حلقة الفاتحة", "حلقة جزء عم", "حلقة تبارك", "حلقة المراجعة", "حلقة التجويد" };
        var levels = new[] { "تمهيدي", "مبتدئ", "متوسط", "متقدم", "تجويد" };
        var schedules = new[] { "الأحد والثلاثاء 17:00", "الاثنين والأربعاء 18:00", "السبت 10:00", "الخميس 16:30", "الجمعة 09:00" };
        // At most five classes, matching the five names, levels and schedules; with five teachers,
        // class i is taught by teacher i.
        for (var i = 0; i < classes.Count; i++)
        {
            classes[i].Name = classNames[i];
            classes[i].Level = levels[i];
            classes[i].Schedule = schedules[i];
            classes[i].TeacherId = teachers.Count > 0 ? teachers[i % teachers.Count].Id : null;
            classes[i].IsActive = true;
        }

        // Every enrollment of a kept class is dropped, whether or not its student is tagged, and
        // membership is rebuilt below. This save also writes the field rewrites above.
        var staleEnrollments = db.ClassEnrollments.Where(e => keepClassIds.Contains(e.SchoolClassId));
        db.ClassEnrollments.RemoveRange(staleEnrollments);
        await db.SaveChangesAsync();

        // Class ci takes memberCounts[ci] consecutive students, starting at index ci * 4 and
        // wrapping around the list. With 20 students, class 2 takes indices 8 to 19 (12 members)
        // and class 4 takes 16 to 19 and then 0 to 10 (15 members), so a student can belong to
        // several classes.
        var memberCounts = new[] { 8, 10, 12, 7, 15 };
        for (var ci = 0; ci < classes.Count; ci++)
        {
            // Capping at the student count keeps a class from listing a student twice when there
            // are fewer students than the target. With 6 students, class 0 gets all 6 exactly
            // once.
            var n = Math.Min(memberCounts[ci], students.Count);
            for (var j = 0; j < n; j++)
            {
                db.ClassEnrollments.Add(new ClassEnrollment
                {
                    SchoolClassId = classes[ci].Id,
                    StudentId = students[(ci * 4 + j) % students.Count].Id,
                    EnrollmentDate = today.AddDays(-(j % 14)),
                    IsActive = true
                });
            }
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns the Arabic name for the six surah numbers used by the sample activity, and for any
    /// other number a generic label that includes the number.
    /// </summary>
    private static string DevSurahName(int surahNumber) => surahNumber switch
    {
        1 => "الفاتحة",
        109 => "الكافرون",
        110 => "النصر",
        112 => "الإخلاص",
        113 => "الفلق",
        114 => "الناس",
        _ => $"سورة {surahNumber}"
    };

    /// <summary>
    /// Inserts twenty fixed tagged students, alternating male and female, only while no tagged
    /// student exists. It then always runs the teacher and class seeding, each behind its own
    /// guard. Teachers go first so the classes can be given teacher Ids.
    /// </summary>
    private static async Task SeedTestStudentsAsync(AppDbContext db)
    {
        if (!await db.Students.AnyAsync(s => s.Notes.Contains("DEV_TEST_PROFILE")))
        {
            var today = DateTime.Today;

            var students = new[]
            {
                new Student { FirstName = "أحمد", LastName = "بن يوسف", DateOfBirth = today.AddYears(-10).AddMonths(-2), Gender = Gender.Male, ParentName = "يوسف بن علي", ParentPhone = "0551 23 45 67" },
                new Student { FirstName = "مريم", LastName = "قاسمي", DateOfBirth = today.AddYears(-9).AddMonths(-5), Gender = Gender.Female, ParentName = "عبد القادر قاسمي", ParentPhone = "0552 14 77 20" },
                new Student { FirstName = "محمد", LastName = "براهيمي", DateOfBirth = today.AddYears(-11).AddMonths(-1), Gender = Gender.Male, ParentName = "سعيد براهيمي", ParentPhone = "0553 90 12 44" },
                new Student { FirstName = "آمنة", LastName = "حميدي", DateOfBirth = today.AddYears(-8).AddMonths(-9), Gender = Gender.Female, ParentName = "نور الدين حميدي", ParentPhone = "0554 18 39 02" },
                new Student { FirstName = "ياسين", LastName = "مرابط", DateOfBirth = today.AddYears(-12).AddMonths(-3), Gender = Gender.Male, ParentName = "كمال مرابط", ParentPhone = "0555 63 21 88" },
                new Student { FirstName = "خديجة", LastName = "زروقي", DateOfBirth = today.AddYears(-10).AddMonths(-8), Gender = Gender.Female, ParentName = "مصطفى زروقي", ParentPhone = "0556 77 45 31" },
                new Student { FirstName = "عبد الرحمن", LastName = "طالبي", DateOfBirth = today.AddYears(-9).AddMonths(-4), Gender = Gender.Male, ParentName = "إبراهيم طالبي", ParentPhone = "0557 31 80 16" },
                new Student { FirstName = "سارة", LastName = "شريفي", DateOfBirth = today.AddYears(-11).AddMonths(-6), Gender = Gender.Female, ParentName = "عمر شريفي", ParentPhone = "0558 42 19 73" },
                new Student { FirstName = "إلياس", LastName = "مباركي", DateOfBirth = today.AddYears(-7).AddMonths(-10), Gender = Gender.Male, ParentName = "حسان مباركي", ParentPhone = "0559 52 67 10" },
                new Student { FirstName = "حفصة", LastName = "سعدي", DateOfBirth = today.AddYears(-10).AddMonths(-11), Gender = Gender.Female, ParentName = "لطفي سعدي", ParentPhone = "0560 25 33 91" },
                new Student { FirstName = "أيوب", LastName = "بلحاج", DateOfBirth = today.AddYears(-13).AddMonths(-1), Gender = Gender.Male, ParentName = "عبد المالك بلحاج", ParentPhone = "0561 88 40 22" },
                new Student { FirstName = "لينا", LastName = "عمراني", DateOfBirth = today.AddYears(-8).AddMonths(-2), Gender = Gender.Female, ParentName = "نذير عمراني", ParentPhone = "0562 19 54 36" },
                new Student { FirstName = "أنس", LastName = "بوعلام", DateOfBirth = today.AddYears(-9).AddMonths(-7), Gender = Gender.Male, ParentName = "سمير بوعلام", ParentPhone = "0563 60 11 84" },
                new Student { FirstName = "رانية", LastName = "حداد", DateOfBirth = today.AddYears(-12).AddMonths(-4), Gender = Gender.Female, ParentName = "فريد حداد", ParentPhone = "0564 73 26 55" },
                new Student { FirstName = "إسحاق", LastName = "نصيري", DateOfBirth = today.AddYears(-10).AddMonths(-6), Gender = Gender.Male, ParentName = "طارق نصيري", ParentPhone = "0565 47 30 18" },
                new Student { FirstName = "نور", LastName = "كرومي", DateOfBirth = today.AddYears(-7).AddMonths(-5), Gender = Gender.Female, ParentName = "جمال كرومي", ParentPhone = "0566 91 62 04" },
                new Student { FirstName = "بلال", LastName = "سليماني", DateOfBirth = today.AddYears(-11).AddMonths(-10), Gender = Gender.Male, ParentName = "رابح سليماني", ParentPhone = "0567 14 29 77" },
                new Student { FirstName = "زينب", LastName = "بن عيسى", DateOfBirth = today.AddYears(-9).AddMonths(-3), Gender = Gender.Female, ParentName = "عبد النور بن عيسى", ParentPhone = "0568 36 75 12" },
                new Student { FirstName = "حمزة", LastName = "موساوي", DateOfBirth = today.AddYears(-12).AddMonths(-8), Gender = Gender.Male, ParentName = "محمود موساوي", ParentPhone = "0569 58 20 63" },
                new Student { FirstName = "صفية", LastName = "بن سالم", DateOfBirth = today.AddYears(-8).AddMonths(-1), Gender = Gender.Female, ParentName = "رضا بن سالم", ParentPhone = "0570 82 44 09" }
            };

            // Shared fields are set in one pass: enrollment today, active, and the profile marker
            // that every later step selects on.
            foreach (var student in students)
            {
                student.EnrollmentDate = today;
                student.IsActive = true;
                student.Notes = "DEV_TEST_PROFILE";
            }

            db.Students.AddRange(students);
            await db.SaveChangesAsync();
        }

        await SeedTestTeachersAsync(db);
        await SeedTestClassesAsync(db);
    }

    /// <summary>
    /// Five tagged teachers, added only while no tagged teacher exists.
    /// </summary>
    private static async Task SeedTestTeachersAsync(AppDbContext db)
    {
        if (await db.Teachers.AnyAsync(t => t.Notes.Contains("DEV_TEST_PROFILE")))
            return;

        var today = DateTime.Today;
        string[] firstNames = ["عبد القادر", "فاطمة", "مصطفى", "سمية", "إبراهيم"];
        string[] lastNames = ["بن عمار", "زرقان", "بلقاسم", "لعروسي", "قريشي"];
        string[] specializations = ["تحفيظ القرآن", "أحكام التجويد", "مراجعة الحفظ", "تصحيح التلاوة", "رواية ورش"];
        // Index i gives a male teacher for even i, a phone ending in digit i, email local part
        // teacher(i+1) and a join date i + 1 months back.
        for (var i = 0; i < firstNames.Length; i++)
        {
            db.Teachers.Add(new Teacher
            {
                FirstName = firstNames[i],
                LastName = lastNames[i],
                Gender = i % 2 == 0 ? Gender.Male : Gender.Female,
                Phone = $"0550 11 22 3{i}",
                Email = $"teacher{i + 1}@madrasati.test",
                Specialization = specializations[i],
                JoinDate = today.AddMonths(-(i + 1)),
                IsActive = true,
                Notes = "DEV_TEST_PROFILE"
            });
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Five tagged classes, taught round-robin by the tagged teachers, added only while no tagged
    /// class exists. Enrollments come with the later steps.
    /// </summary>
    private static async Task SeedTestClassesAsync(AppDbContext db)
    {
        if (await db.Classes.AnyAsync(c => c.Notes.Contains("DEV_TEST_PROFILE")))
            return;

        // Teacher Ids are taken in Id order; with no tagged teachers, classes are created without
        // one.
        var teacherIds = await db.Teachers
            .Where(t => t.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(t => t.Id)
            .Select(t => t.Id)
            .ToListAsync();
        string[] names = ["حلقة الفاتحة", "حلقة جزء عم", "حلقة تبارك", "حلقة المراجعة", "حلقة التجويد"];
        string[] levels = ["تمهيدي", "مبتدئ", "متوسط", "متقدم", "تجويد"];
        string[] schedules = ["الأحد والثلاثاء 17:00", "الاثنين والأربعاء 18:00", "السبت 10:00", "الخميس 16:30", "الجمعة 09:00"];
        for (var i = 0; i < names.Length; i++)
        {
            db.Classes.Add(new SchoolClass
            {
                Name = names[i],
                Level = levels[i],
                Schedule = schedules[i],
                TeacherId = teacherIds.Count == 0 ? null : teacherIds[i % teacherIds.Count],
                IsActive = true,
                Notes = "DEV_TEST_PROFILE"
            });
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Deletes every student, teacher and class whose Notes contain DEV_TEST, which matches both
    /// the profile and the activity markers, together with their dependent rows. It also
    /// deactivates the dev accounts. Everything is queued and committed by the single save at the
    /// end.
    /// </summary>
    public static async Task CleanupTestDataAsync(this AppDbContext db)
    {
        var studentIds = await db.Students
            .Where(s => s.Notes.Contains("DEV_TEST"))
            .Select(s => s.Id)
            .ToListAsync();

        var teacherIds = await db.Teachers
            .Where(t => t.Notes.Contains("DEV_TEST"))
            .Select(t => t.Id)
            .ToListAsync();

        var classIds = await db.Classes
            .Where(c => c.Notes.Contains("DEV_TEST"))
            .Select(c => c.Id)
            .ToListAsync();

        // Tajweed error rows are chosen through their session: the subquery keeps errors whose
        // HifzSession has DEV_TEST in its Notes.
        db.HifzSessionTajweedErrors
            .RemoveRange(db.HifzSessionTajweedErrors.Where(e => db.HifzSessions.Any(s => s.Id == e.HifzSessionId && s.Notes.Contains("DEV_TEST"))));
        // Activity rows go when they are marked themselves or when they belong to a tagged
        // student. Unmarked rows entered for a test student are removed as well.
        db.MemorizationRecords
            .RemoveRange(db.MemorizationRecords.Where(r => r.Notes.Contains("DEV_TEST") || studentIds.Contains(r.StudentId)));
        db.HifzSessions.RemoveRange(db.HifzSessions.Where(s => s.Notes.Contains("DEV_TEST") || studentIds.Contains(s.StudentId)));
        // Attendance also goes when it points at a tagged class, whichever student it belongs to.
        db.AttendanceRecords.RemoveRange(db.AttendanceRecords.Where(a => a.Notes.Contains("DEV_TEST") || studentIds.Contains(a.StudentId) || classIds.Contains(a.SchoolClassId)));
        db.Payments.RemoveRange(db.Payments.Where(p => p.Notes.Contains("DEV_TEST") || studentIds.Contains(p.StudentId)));
        // Enrollments have no marker check; they match only through a tagged student or class.
        db.ClassEnrollments.RemoveRange(db.ClassEnrollments.Where(e => studentIds.Contains(e.StudentId) || classIds.Contains(e.SchoolClassId)));
        db.Classes.RemoveRange(db.Classes.Where(c => classIds.Contains(c.Id)));
        db.Students.RemoveRange(db.Students.Where(s => studentIds.Contains(s.Id)));

        // Tagged teachers are not cascaded. Classes and sessions that named one lose the link
        // before the teacher rows are removed.
        var orphanedClasses = await db.Classes.Where(c => c.TeacherId != null && teacherIds.Contains(c.TeacherId!.Value)).ToListAsync();
        foreach (var cls in orphanedClasses) cls.TeacherId = null;
        var orphanedSessions = await db.HifzSessions.Where(s => s.TeacherId != null && teacherIds.Contains(s.TeacherId!.Value)).ToListAsync();
        foreach (var sess in orphanedSessions) sess.TeacherId = null;

        db.Teachers.RemoveRange(db.Teachers.Where(t => teacherIds.Contains(t.Id)));

        // Deactivate dev accounts so they can no longer log in
        string[] testUsers = ["principal", "admin", "reception", "viewer", "teacher1", "teacher2", "teacher3", "teacher4", "teacher5"];
        // Accounts are deactivated rather than deleted, so EnsureTestUsersAsync can turn the same
        // rows back on with their passwords intact.
        var accounts = await db.Users.Where(u => testUsers.Contains(u.Username) && u.Username != "superadmin").ToListAsync();
        foreach (var u in accounts) u.IsActive = false;

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Dev-only test data. Every activity row created here carries a marker token
    /// inside the entity's Notes field.
    /// Test data also plays the part of a user's own. It works against test
    /// students and teachers that are already registered, and never adds a
    /// student, a teacher or an enrollment that was not there before.
    /// </summary>
    private static async Task EnsureRichTestActivityAsync(AppDbContext db)
    {
        // Written into Notes of every activity row made here; the per-student checks below look
        // for it.
        const string marker = "DEV_TEST_ACTIVITY";
        var today = DateTime.Today;

        // Only the first 20 tagged students by Id, the same set the compact step keeps.
        var students = await db.Students
            .Where(s => s.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(s => s.Id).Take(20).ToListAsync();
        // Without tagged students, no activity is created.
        if (students.Count == 0) return;

        var teachers = await db.Teachers
            .Where(t => t.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(t => t.Id).ToListAsync();

        // Restrict activity to the real profiles the user already has: a
        // student's own classes, and its own enrollment where one exists.
        var enrollments = await db.ClassEnrollments.Include(e => e.SchoolClass)
            .Where(e => students.Select(s => s.Id).Contains(e.StudentId) && e.IsActive)
            .ToListAsync();

        (int sura, string name, int from, int to)[] suras =
        {
            (1, "الفاتحة", 1, 7), (112, "الإخلاص", 1, 4), (113, "الفلق", 1, 5),
            (114, "الناس", 1, 6), (110, "النصر", 1, 3), (109, "الكافرون", 1, 6)
        };

        // Idempotency is checked per student, so students without activity
        // still get theirs.
        var hasMemo = (await db.MemorizationRecords.Where(r => r.Notes.Contains(marker))
            .Select(r => r.StudentId).Distinct().ToListAsync()).ToHashSet();

        for (var i = 0; i < students.Count; i++)
        {
            if (hasMemo.Contains(students[i].Id)) continue;
            // Each student gets 2 to 5 memorization rows. For i = 5 that is 3 rows over suras
            // indices 5, 0 and 1, memorized 7, 8 and 9 days ago and reviewed 1, 2 and 3 days ago.
            var rows = 2 + i % 4;
            for (var j = 0; j < rows; j++)
            {
                var s = suras[(i + j) % suras.Length];
                // Status cycles over enum values 1 to 5 as (i + j) % 5 + 1. The name comes from
                // DevSurahName, which gives the same text as the tuple for these six numbers.
                db.MemorizationRecords.Add(new MemorizationRecord
                {
                    StudentId = students[i].Id, SurahNumber = s.sura, SurahName = DevSurahName(s.sura),
                    FromAyah = s.from, ToAyah = s.to, Status = (MemorizationStatus)((j + i) % 5 + 1),
                    MemorizedOn = today.AddDays(-(i + j + 2)),
                    ReviewedOn = today.AddDays(-(j + 1)), Notes = marker,
                });
            }
        }

        // Sessions are checked per student by marker, like memorization.
        var hasSessions = (await db.HifzSessions.Where(s => s.Notes.Contains(marker))
            .Select(s => s.StudentId).Distinct().ToListAsync()).ToHashSet();

        for (var i = 0; i < students.Count; i++)
        {
            if (hasSessions.Contains(students[i].Id)) continue;
            // Each student gets three sessions, with teacher and grade rotating on i + j. Dates
            // fall j * 3 + i % 5 days back, so for i = 7 they are 2, 5 and 8 days ago.
            for (var j = 0; j < 3; j++)
            {
                var s = suras[(i + j) % suras.Length];
                db.HifzSessions.Add(new HifzSession
                {
                    StudentId = students[i].Id,
                    TeacherId = teachers.Count > 0 ? teachers[(i + j) % teachers.Count].Id : null,
                    SurahNumber = s.sura, SurahName = DevSurahName(s.sura), FromAyah = s.from, ToAyah = s.to,
                    QiraAh = QiraAh.Hafs,
                    Grade = (HifzSessionGrade)((i + j) % 3), SessionDate = today.AddDays(-(j * 3 + i % 5)), Notes = marker,
                });
            }
        }

        // Unlike the other checks, this one looks at every existing attendance row of these
        // students, marked or not. Rows are keyed as class:student:yyyyMMdd, so no second row is
        // added for a class and day that already has one.
        var hasAtt = (await db.AttendanceRecords.Where(a => students.Select(s => s.Id).Contains(a.StudentId))
            .Select(a => new { a.SchoolClassId, a.StudentId, a.Date }).ToListAsync())
            .Select(a => $"{a.SchoolClassId}:{a.StudentId}:{a.Date.Date:yyyyMMdd}").ToHashSet();

        for (var i = 0; i < students.Count; i++)
        {
            // Attendance uses the first active enrollment found for the student; a student with
            // none is skipped.
            var enr = enrollments.FirstOrDefault(e => e.StudentId == students[i].Id);
            if (enr?.SchoolClassId is not { } cid) continue;
            for (var k = 0; k < 4; k++)
            {
                // Four dates a week apart, shifted by i % 6 days, so i = 8 gives 2, 9, 16 and 23
                // days ago. k = 0 and k = 3 are recorded as late and the others as present.
                var date = today.AddDays(-(k * 7 + i % 6)).Date;
                var key = $"{enr.SchoolClassId}:{students[i].Id}:{date:yyyyMMdd}";
                // HashSet.Add returns false for a key already present, so this line both skips
                // existing days and records each new key against repeats within this run.
                if (!hasAtt.Add(key)) continue;
                db.AttendanceRecords.Add(new AttendanceRecord
                {
                    StudentId = students[i].Id, SchoolClassId = enr.SchoolClassId,
                    Date = date, Status = k % 3 == 0 ? AttendanceStatus.Late : AttendanceStatus.Present, Notes = marker,
                });
            }
        }

        var hasPay = (await db.Payments.Where(p => p.Notes.Contains(marker))
            .Select(p => p.StudentId).Distinct().ToListAsync()).ToHashSet();

        for (var i = 0; i < students.Count; i++)
        {
            // Students at indices divisible by 5 get no payments, so they never appear in hasPay;
            // they are checked again on each run and again get none.
            if (hasPay.Contains(students[i].Id)) continue;
            // Other students get 1 to 3 invoices. i = 7 gives 2 invoices, each with amount 1500 +
            // 3 * 500 = 3000.
            var invoices = i % 5 == 0 ? 0 : 1 + (i % 3);
            for (var j = 0; j < invoices; j++)
            {
                // The first invoice is monthly tuition and any later one an exam fee. Invoice j is
                // dated j months earlier, i % 10 days back, at hour 16 + j. The reference joins
                // the zero-padded student Id and the invoice number, such as TEST-012-1 for Id 12.
                db.Payments.Add(new Payment
                {
                    StudentId = students[i].Id, Amount = 1500 + (i % 4) * 500, Currency = CurrencyCode.DZD,
                    PaidAt = today.AddMonths(-j).AddDays(-(i % 10)).AddHours(16 + j),
                    Method = (PaymentMethod)(i % 5), Purpose = j == 0 ? PaymentPurpose.MonthlyTuition : PaymentPurpose.ExamFee,
                    Reference = $"TEST-{students[i].Id:000}-{j + 1}", Notes = marker,
                });
            }
        }

        // All memorization, session, attendance and payment rows are written by this one save.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The dev accounts that CleanupTestDataAsync turns off: missing ones are created with
    /// DevTestPassword, turned-off ones are active again, and teacher1 to teacher5 are linked to
    /// the first five tagged teachers. An existing account keeps its password and role.
    /// </summary>
    private static async Task EnsureTestUsersAsync(AppDbContext db)
    {
        // Up to five tagged teachers, first by Id, pair with teacher1 to teacher5 in that order.
        var teachers = await db.Teachers
            .Where(t => t.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(t => t.Id)
            .Take(5)
            .ToListAsync();

        var accounts = new List<(string Username, string DisplayName, UserRole Role, Teacher? Teacher)>
        {
            ("principal", "المدير", UserRole.Admin, null),
            ("admin", "مسؤول النظام", UserRole.Admin, null),
            ("reception", "الاستقبال", UserRole.Receptionist, null),
            ("viewer", "مشاهد", UserRole.Viewer, null)
        };
        for (var i = 0; i < 5; i++)
        {
            var teacher = i < teachers.Count ? teachers[i] : null;
            // When fewer than five tagged teachers exist, the remaining accounts get a generic
            // numbered display name and no teacher.
            accounts.Add(($"teacher{i + 1}", teacher?.FullName ?? $"معلم {i + 1}", UserRole.Teacher, teacher));
        }

        var usernames = accounts.Select(a => a.Username).ToList();
        // Existing accounts are keyed by username; ToDictionaryAsync throws if two rows share one
        // of the listed usernames.
        var existing = await db.Users.Where(u => usernames.Contains(u.Username)).ToDictionaryAsync(u => u.Username);
        // One hash serves every new account, since they share the password.
        string? passwordHash = null;
        foreach (var account in accounts)
        {
            // Only absent usernames get a new row, so the display name and role given here apply
            // to new rows alone.
            if (!existing.TryGetValue(account.Username, out var user))
            {
                user = new User
                {
                    Username = account.Username,
                    PasswordHash = passwordHash ??= PasswordHasher.Hash(DevTestPassword),
                    DisplayName = account.DisplayName,
                    Role = account.Role
                };
                db.Users.Add(user);
            }

            // Every listed account, new or old, is switched on, which undoes the deactivation done
            // by CleanupTestDataAsync.
            user.IsActive = true;
            // The link is set only when a teacher is paired; an existing teacherN account without
            // a pair keeps whatever link it had.
            if (account.Teacher is not null)
                user.TeacherId = account.Teacher.Id;
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Runs each main list query once while the splash screen is shown, so the
    /// first page the user opens doesn't pay for the first SQLite round-trip.
    /// The queries run one after another because an EF Core context allows
    /// only one query at a time.
    /// </summary>
    public static async Task WarmupCachesAsync(this IServiceProvider services, Func<string, Task>? reportStatus = null)
    {
        // The scope owns the context and disposes it once every query has run.
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // Warmup reads a lot of rows; keep them out of the change tracker.
        db.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        // Each status key is reported before its group of queries, so the callback names the group
        // that is about to run.
        await ReportAsync(reportStatus, "Splash_WarmupPeople");
        // The results are discarded, since only running the query matters. Projecting into
        // anonymous types reads just the listed columns.
        await db.Students
            .AsNoTracking()
            .OrderBy(s => s.LastName).ThenBy(s => s.FirstName)
            .Select(s => new
            {
                s.Id,
                s.FirstName,
                s.LastName,
                s.DateOfBirth,
                s.Gender,
                s.ParentName,
                s.ParentPhone,
                s.EnrollmentDate,
                s.IsActive,
            })
            .ToListAsync();

        await db.Teachers
            .AsNoTracking()
            .OrderBy(t => t.LastName).ThenBy(t => t.FirstName)
            .Select(t => new
            {
                t.Id,
                t.FirstName,
                t.LastName,
                t.Phone,
                t.Email,
                t.Specialization,
                t.IsActive,
            })
            .ToListAsync();

        await ReportAsync(reportStatus, "Splash_WarmupClasses");
        // Classes are loaded as full entities with their teacher joined, unlike the projected
        // queries around them.
        await db.Classes
            .AsNoTracking()
            .Include(c => c.Teacher)
            .OrderBy(c => c.Name)
            .ToListAsync();

        await db.ClassEnrollments
            .AsNoTracking()
            .Select(e => new { e.Id, e.StudentId, e.SchoolClassId, e.IsActive })
            .ToListAsync();

        // Attendance, memorization and sessions form the activity group, each read newest first by
        // its date column.
        await ReportAsync(reportStatus, "Splash_WarmupActivity");
        await db.AttendanceRecords
            .AsNoTracking()
            .OrderByDescending(a => a.Date)
            .Select(a => new { a.Id, a.StudentId, a.SchoolClassId, a.Date, a.Status })
            .ToListAsync();

        await db.MemorizationRecords
            .AsNoTracking()
            .OrderByDescending(m => m.MemorizedOn)
            .Select(m => new
            {
                m.Id,
                m.StudentId,
                m.SurahNumber,
                m.SurahName,
                m.FromAyah,
                m.ToAyah,
                m.Status,
                m.MemorizedOn,
                m.ReviewedOn,
            })
            .ToListAsync();

        await db.HifzSessions
            .AsNoTracking()
            .OrderByDescending(s => s.SessionDate)
            .Select(s => new
            {
                s.Id,
                s.StudentId,
                s.TeacherId,
                s.SurahNumber,
                s.SurahName,
                s.FromAyah,
                s.ToAyah,
                s.QiraAh,
                s.Grade,
                s.SessionDate,
            })
            .ToListAsync();

        // Payments form the finance group, newest first by PaidAt.
        await ReportAsync(reportStatus, "Splash_WarmupFinance");
        await db.Payments
            .AsNoTracking()
            .OrderByDescending(p => p.PaidAt)
            .Select(p => new
            {
                p.Id,
                p.StudentId,
                p.Amount,
                p.Currency,
                p.PaidAt,
                p.Method,
                p.Purpose,
                p.SubscriptionMonth,
                p.SubscriptionYear,
            })
            .ToListAsync();

        // Sent after the last query has completed.
        await ReportAsync(reportStatus, "Splash_WarmupReady");
    }

    /// <summary>
    /// يوفّر تحقّقاً سلامةً إضافيةً في الخلفيّة إن كان المزوّد SQLite و إصدار الأداة ≥ 3.42 (ميزة strict).
    /// ترتيب الحذف في الـ Data Layer يتكفّل بالضمان الأساسي؛ هذا طبقة احتياطيّة.
    /// </summary>
    public static async Task EnsureStrictTablesIfSupportedAsync(this AppDbContext db)
    {
        // A context opens its connection only around its own queries; opened here, it stays open
        // for the pragma below until the context is disposed.
        await db.Database.OpenConnectionAsync();
        // The connection opened above is reused for plain ADO.NET commands.
        var conn = db.Database.GetDbConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT sqlite_version();";
        // sqlite_version() returns a dotted string such as 3.45.1.
        var v = (string)(await cmd.ExecuteScalarAsync())!;

        var parts = v.Split('.');
        var major = int.Parse(parts[0]);
        var minor = int.Parse(parts[1]);
        var hasStrict = major > 3 || (major == 3 && minor >= 42);

        if (!hasStrict) return;

        // Runs synchronously on the same connection that stays open for the life of the context.
        using var strictCmd = conn.CreateCommand();
        strictCmd.CommandText = "PRAGMA strict_tables=ON;";
        strictCmd.ExecuteNonQuery();
    }
}
