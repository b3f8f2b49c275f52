using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Microsoft.EntityFrameworkCore;
namespace Madrasati.Data;
public static partial class DataExtensions
{
    /// <summary>
    /// Compact demo dataset for UI testing (DEV_TEST_PROFILE notes).
    /// </summary>
    private static async Task EnsureCompactTestDataAsync(AppDbContext db)
    {
        var today = DateTime.Today;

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

        // Keep lists are fetched first, so a tagged row is removed only when it falls outside the
        // lowest-Id 20 students or 5 teachers or classes. With no tagged rows, every list is empty
        // and nothing is deleted.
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

        if (removedStudentIds.Count > 0)
        {
            db.MemorizationRecords.RemoveRange(db.MemorizationRecords.Where(r => removedStudentIds.Contains(r.StudentId)));
            db.HifzSessions.RemoveRange(db.HifzSessions.Where(s => removedStudentIds.Contains(s.StudentId)));
            // Dependent rows are queued for removal before the students they point to, so no
            // record is left referring to a deleted student.
            db.AttendanceRecords.RemoveRange(db.AttendanceRecords.Where(a => removedStudentIds.Contains(a.StudentId)));
            db.Payments.RemoveRange(db.Payments.Where(p => removedStudentIds.Contains(p.StudentId)));
            db.ClassEnrollments.RemoveRange(db.ClassEnrollments.Where(e => removedStudentIds.Contains(e.StudentId)));
            db.Students.RemoveRange(db.Students.Where(s => removedStudentIds.Contains(s.Id)));
        }

        if (removedClassIds.Count > 0)
        {
            db.AttendanceRecords.RemoveRange(db.AttendanceRecords.Where(a => removedClassIds.Contains(a.SchoolClassId)));
            db.ClassEnrollments.RemoveRange(db.ClassEnrollments.Where(e => removedClassIds.Contains(e.SchoolClassId)));
            db.Classes.RemoveRange(db.Classes.Where(c => removedClassIds.Contains(c.Id)));
        }

        if (removedTeacherIds.Count > 0)
        {
            // Users linked to a removed teacher are deactivated rather than deleted. Sessions and
            // classes only lose their teacher link, so their history survives the teacher's
            // removal.
            foreach (var u in await db.Users.Where(u => u.TeacherId != null && removedTeacherIds.Contains(u.TeacherId.Value)).ToListAsync())
                u.IsActive = false;

            foreach (var s in await db.HifzSessions.Where(s => s.TeacherId != null && removedTeacherIds.Contains(s.TeacherId.Value)).ToListAsync())
                s.TeacherId = null;

            foreach (var c in await db.Classes.Where(c => c.TeacherId != null && removedTeacherIds.Contains(c.TeacherId.Value)).ToListAsync())
                c.TeacherId = null;

            db.Teachers.RemoveRange(db.Teachers.Where(t => removedTeacherIds.Contains(t.Id)));
        }

        // Deletions are saved before the kept rows are reloaded and renamed, so the reloads below
        // see only the kept set.
        await db.SaveChangesAsync();

        var teachers = await db.Teachers.Where(t => keepTeacherIds.Contains(t.Id)).OrderBy(t => t.Id).ToListAsync();
        var students = await db.Students.Where(s => keepStudentIds.Contains(s.Id)).OrderBy(s => s.Id).ToListAsync();
        var classes = await db.Classes.Where(c => keepClassIds.Contains(c.Id)).OrderBy(c => c.Id).ToListAsync();

        var tFirstNames = new[] { "عبد القادر", "فاطمة", "مصطفى", "سمية", "إبراهيم" };
        var tLastNames = new[] { "بن عمار", "زرقان", "بلقاسم", "لعروسي", "قريشي" };
        var tSpec = new[] { "تحفيظ القرآن", "أحكام التجويد", "مراجعة الحفظ", "تصحيح التلاوة", "رواية ورش" };
        // Take(5) caps teachers at five, matching the five-entry name arrays, so indexing by i
        // stays in range. The same holds for the five classes below.
        for (var i = 0; i < teachers.Count; i++)
        {
            teachers[i].FirstName = tFirstNames[i];
            teachers[i].LastName = tLastNames[i];
            teachers[i].Gender = i % 2 == 0 ? Gender.Male : Gender.Female;
            teachers[i].Email = $"teacher{i + 1}@madrasati.test";
            // Only the last digit varies. Teacher 3 gets "0550 11 22 33", and this stays a single
            // digit only because there are at most five teachers.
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
        // Even indexes get male names and Gender.Male, and odd indexes get female ones. Each list
        // is indexed by i modulo its length, so 20 students use 10 names of each kind.
        for (var i = 0; i < students.Count; i++)
        {
            var male = i % 2 == 1;
            students[i].FirstName = male ? femaleNames[i % femaleNames.Length] : maleNames[i % maleNames.Length];
            students[i].LastName = familyNames[i % familyNames.Length];
            students[i].Gender = male ? Gender.Female : Gender.Male;
            students[i].ParentName = (male ? "ولي أمر الطالبة " : "ولي أمر الطالب ") + (i + 1);
            // Each group grows with i. For i = 3 the result is "0553 13 23 33", and for i = 19 it
            // is "0569 29 39 49".
            students[i].ParentPhone = $"05{50 + i:00} {10 + i:00} {20 + i:00} {30 + i:00}";
            // Enrollment dates spread over the last 20 days, from today (i = 0) back to 19 days
            // ago (i = 19).
            students[i].EnrollmentDate = today.AddDays(-(i % 20));
            students[i].IsActive = true;
        }

        var classNames = new[] { "حلقة الفاتحة", "حلقة جزء عم", "حلقة تبارك", "حلقة المراجعة", "حلقة التجويد" };
        var levels = new[] { "تمهيدي", "مبتدئ", "متوسط", "متقدم", "تجويد" };
        var schedules = new[] { "الأحد والثلاثاء 17:00", "الاثنين والأربعاء 18:00", "السبت 10:00", "الخميس 16:30", "الجمعة 09:00" };
        for (var i = 0; i < classes.Count; i++)
        {
            classes[i].Name = classNames[i];
            classes[i].Level = levels[i];
            classes[i].Schedule = schedules[i];
            // Teachers are assigned round-robin. With no kept teachers, every class is left
            // without one.
            classes[i].TeacherId = teachers.Count > 0 ? teachers[i % teachers.Count].Id : null;
            classes[i].IsActive = true;
        }

        // All enrollments of kept classes are cleared and saved before new ones are added. The
        // rebuilt set then replaces whatever the classes held before, including links to students
        // just removed.
        var staleEnrollments = db.ClassEnrollments.Where(e => keepClassIds.Contains(e.SchoolClassId));
        db.ClassEnrollments.RemoveRange(staleEnrollments);
        await db.SaveChangesAsync();

        // These are target class sizes in class order. Each is capped at the student count, so
        // with fewer students a class takes them all.
        var memberCounts = new[] { 8, 10, 12, 7, 15 };
        for (var ci = 0; ci < classes.Count; ci++)
        {
            // With no students, n is 0 and no enrollments are added. The modulo below is then
            // never reached.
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
    /// Only these surah numbers get a proper name. Any other number falls back to a generic "سورة
    /// N" label.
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

    private static async Task SeedTestStudentsAsync(AppDbContext db)
    {
        // The twenty students are inserted only when no tagged student exists. Running this again
        // does not duplicate them.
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

            foreach (var student in students)
            {
                student.EnrollmentDate = today;
                student.IsActive = true;
                // This tag is what the compacting step and the check above both look for. A
                // student without it is never trimmed or renamed there.
                student.Notes = "DEV_TEST_PROFILE";
            }

            db.Students.AddRange(students);
            await db.SaveChangesAsync();
        }

        // Teacher and class seeding run on every call, whether or not students were just added.
        await SeedTestTeachersAsync(db);
        await SeedTestClassesAsync(db);
    }
}
