using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Data;

/// <summary>
/// Dev-only test data. Every activity row created here carries a marker token
/// inside the entity's Notes field.
/// </summary>
public static partial class DataExtensions
{
    /// <summary>
    /// Test data also plays the part of a user's own. It works against test
    /// students and teachers that are already registered, and never adds a
    /// student, a teacher or an enrollment that was not there before.
    /// </summary>
    public static async Task SeedTestDataAsync(MadrasatiDbContext db)
    {
        const string marker = "DEV_TEST_ACTIVITY";
        var today = DateTime.Today;

        // Ordering by Id before Take(20) picks the same students on every run, which the
        // per-student checks below rely on.
        var students = await db.Students
            .Where(s => s.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(s => s.Id).Take(20).ToListAsync();
        // With no test students there is nothing to attach activity to.
        if (students.Count == 0) return;

        var teachers = await db.Teachers
            .Where(t => t.Notes.Contains("DEV_TEST_PROFILE"))
            .OrderBy(t => t.Id).ToListAsync();

        // Restrict activity to the real profiles the user already has: a
        // student's own classes, and its own enrollment where one exists.
        var enrollments = await db.ClassEnrollments.Include(e => e.SchoolClass)
            .Where(e => students.Select(s => s.Id).Contains(e.StudentId) && e.IsActive)
            .ToListAsync();

        (int sura, string name, int h, int to)[] suras =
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
            // Two to five records per student, e.g. i = 3 gives 2 + 3 = 5.
            var rows = 2 + i % 4;
            for (var j = 0; j < rows; j++)
            {
                // Cycles through the six suras, shifted by student so neighbours differ.
                var s = suras[(i + j) % suras.Length];
                // Status cycles through the values 1 to 5.
                db.MemorizationRecords.Add(new MemorizationRecord
                {
                    StudentId = students[i].Id, SurahNumber = s.sura, SurahName = DevSurahName(s.sura),
                    FromAyah = s.h, ToAyah = s.to, Status = (MemorizationStatus)((j + i) % 5 + 1),
                    MemorizedOn = today.AddDays(-(i + j + 2)),
                    ReviewedOn = today.AddDays(-(j + 1)), Notes = marker,
                });
            }
        }

        var hasSessions = (await db.HifzSessions.Where(s => s.Notes.Contains(marker))
            .Select(s => s.StudentId).Distinct().ToListAsync()).ToHashSet();

        for (var i = 0; i < students.Count; i++)
        {
            if (hasSessions.Contains(students[i].Id)) continue;
            for (var j = 0; j < 3; j++)
            {
                var s = suras[(i + j) % suras.Length];
                db.HifzSessions.Add(new HifzSession
                {
                    StudentId = students[i].Id,
                    TeacherId = teachers.Count > 0 ? teachers[(i + j) % teachers.Count].Id : null,
                    SurahNumber = s.sura, SurahName = DevSurahName(s.sura), FromAyah = s.h, ToAyah = s.to,
                    QiraAh = QiraAh.Hafs,
                    Grade = (HifzSessionGrade)((i + j) % 3), SessionDate = today.AddDays(-(j * 3 + i % 5)), Notes = marker,
                });
            }
        }

        var hasAtt = (await db.AttendanceRecords.Where(a => students.Select(s => s.Id).Contains(a.StudentId))
            .Select(a => new { a.SchoolClassId, a.StudentId, a.Date }).ToListAsync())
            .Select(a => $"{a.SchoolClassId}:{a.StudentId}:{a.Date.Date:yyyyMMdd}").ToHashSet();

        for (var i = 0; i < students.Count; i++)
        {
            var enr = enrollments.FirstOrDefault(e => e.StudentId == students[i].Id);
            // Students without an active enrollment get no attendance. Only the first active
            // enrollment found is used.
            if (enr?.SchoolClassId is not { } cid) continue;
            for (var k = 0; k < 4; k++)
            {
                // One date per week going back four weeks, shifted by i % 6 days, e.g. i = 2, k =
                // 1 is 9 days ago.
                var date = today.AddDays(-(k * 7 + i % 6)).Date;
                var key = $"{enr.SchoolClassId}:{students[i].Id}:{date:yyyyMMdd}";
                // Attendance is deduplicated by class, student and date rather than by the marker,
                // so a day the student already has, marked or not, is never recorded twice. Add
                // returning false also stops repeats within this run.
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
            if (hasPay.Contains(students[i].Id)) continue;
            // Every fifth student (i = 0, 5, 10…) gets no payments, the rest one to three, e.g. i
            // = 4 gives 2.
            var invoices = i % 5 == 0 ? 0 : 1 + (i % 3);
            for (var j = 0; j < invoices; j++)
            {
                // Amount runs 1500 to 3000, e.g. i = 3 gives 3000. Each further invoice is a month
                // earlier, at 16:00 plus j hours.
                db.Payments.Add(new Payment
                {
                    StudentId = students[i].Id, Amount = 1500 + (i % 4) * 500, Currency = CurrencyCode.SYP,
                    PaidAt = today.AddMonths(-j).AddDays(-(i % 10)).AddHours(16 + j),
                    Method = (PaymentMethod)(i % 5), Purpose = j == 0 ? PaymentPurpose.Tuition : PaymentPurpose.Fee,
                    Reference = $"TEST-{students[i].Id:000}-{j + 1}", Notes = marker,
                });
            }
        }

        // Nothing is written before this single save, so the existence sets read earlier reflect
        // only stored rows.
        await db.SaveChangesAsync();
    }
}
