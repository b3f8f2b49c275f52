/*
 * Gathers the figures for a school dashboard: headline counts, seven-day trends, status and gender
 * breakdowns, a work queue, attention items and recent activity. GetDashboardAsync chooses the
 * scope. When the current user has a teacher ID, it first loads that teacher's active class IDs
 * and then the distinct students enrolled in them, and passes these lists to every helper.
 * Otherwise it passes null, which each helper treats as no filter. Payment items appear only when
 * the finance flag is set and no student filter is given. Every query is awaited in turn on the
 * one shared DbContext, and each helper caps its list before the results are packed into
 * DashboardStats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Services.Attendance;
using Madrasati.Services.Security;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Stats;

public class StatsService : IStatsService
{
    /// <summary>
    /// Used directly for every count and list query in this class.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Used here only for the present-today figure, in both branches.
    /// </summary>
    private readonly IAttendanceService _attendance;
    /// <summary>
    /// Picks the teacher or the school-wide branch, and supplies the admin checks that set the
    /// finance flag.
    /// </summary>
    private readonly ICurrentUserContext _user;

    public StatsService(AppDbContext db, IAttendanceService attendance, ICurrentUserContext user)
    {
        _db = db;
        _attendance = attendance;
        _user = user;
    }

    public async Task<DashboardStats> GetDashboardAsync()
    {
        // All windows are half-open, [start, end), against local midnight. weekStart is six days
        // back, so the week covers seven calendar days including today. On the 17th, monthStart is
        // the 1st and nextMonth is the 1st of the following month.
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);
        var weekStart = today.AddDays(-6);
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var nextMonth = monthStart.AddMonths(1);
        // Either admin signal grants finance visibility. The flag is only passed on in the
        // school-wide branch; the teacher branch always passes false.
        var canViewFinance = _user.IsAdmin || _user.User?.Role == UserRole.Admin;

        // A teacher ID takes precedence, so a user who has one gets the scoped view even if they
        // are also an admin.
        if (_user.TeacherId is int teacherId)
        {
            // Everything else in this branch derives from these IDs, so this query must run first.
            // A teacher with no active classes gets an empty list, and then every scoped count
            // below is zero.
            var teacherClassIds = await _db.Classes
                .Where(c => c.IsActive && c.TeacherId == teacherId)
                .Select(c => c.Id)
                .ToListAsync();

            // Distinct keeps a student enrolled in two of the teacher's classes from being counted
            // twice. The later Contains filters become SQL IN lists over these IDs.
            var teacherStudentIds = await _db.ClassEnrollments
                .Where(e => e.IsActive && teacherClassIds.Contains(e.SchoolClassId))
                .Select(e => e.StudentId)
                .Distinct()
                .ToListAsync();

            // Re-checks IsActive on the student row, because an active enrollment can point at an
            // inactive student.
            var teacherStudentsCount = await _db.Students
                .CountAsync(s => s.IsActive && teacherStudentIds.Contains(s.Id));

            var presentToday = await _attendance.GetPresentTodayCountAsync();

            // Unlike the student count, this counts enrollment rows. A student in two of the
            // teacher's classes contributes 2 here but 1 above.
            var enrollmentsCount = await _db.ClassEnrollments
                .CountAsync(e => e.IsActive && teacherClassIds.Contains(e.SchoolClassId));

            // Records whose status is None are left out, so only records with a real status count
            // as marked.
            var markedAttendanceToday = await _db.AttendanceRecords
                .CountAsync(a => a.Date >= today && a.Date < tomorrow
                                 && a.Status != AttendanceStatus.None
                                 && teacherClassIds.Contains(a.SchoolClassId));

            // Hifz sessions and payments are scoped by student rather than class. They include any
            // session or payment of those students, whichever class it came from.
            var hifzSessionsThisWeek = await _db.HifzSessions
                .CountAsync(h => h.SessionDate >= weekStart && h.SessionDate < tomorrow
                                 && teacherStudentIds.Contains(h.StudentId));

            var paymentsThisMonth = await _db.Payments
                .CountAsync(p => p.PaidAt >= monthStart && p.PaidAt < nextMonth
                                 && teacherStudentIds.Contains(p.StudentId));

            var attendanceTrend = await BuildAttendanceTrendAsync(weekStart, tomorrow, teacherClassIds);
            var hifzTrend = await BuildHifzTrendAsync(weekStart, tomorrow, teacherStudentIds);
            var attendanceBreakdown = await BuildAttendanceBreakdownAsync(today, tomorrow, teacherClassIds);
            var genderBreakdown = await GetStudentsByGenderAsync(teacherStudentIds);
            var topClasses = await BuildTopClassesAsync(teacherClassIds);
            // The false arguments keep finance items out of the teacher's lists. The work queue's
            // 5-item cap also follows from this.
            var workQueue = await BuildWorkQueueAsync(teacherClassIds, today, tomorrow, teacherStudentIds, false);
            var attentionItems = await GetAttentionItemsAsync(today.AddDays(-30), tomorrow, teacherClassIds, teacherStudentIds, false);
            var recentActivity = await LoadRecentActivityAsync(today.AddDays(-14), teacherStudentIds, teacherClassIds, false);

            // The teacher count is fixed at 1 in this branch, and the class count is the length of
            // the ID list.
            return new DashboardStats(
                teacherStudentsCount,
                1,
                teacherClassIds.Count,
                presentToday,
                enrollmentsCount,
                markedAttendanceToday,
                hifzSessionsThisWeek,
                paymentsThisMonth,
                attendanceTrend,
                hifzTrend,
                attendanceBreakdown,
                genderBreakdown,
                topClasses,
                workQueue,
                attentionItems,
                recentActivity);
        }

        // School-wide branch: each count filters only on IsActive and the time windows, with no
        // class or student scope.
        var studentsCount = await _db.Students.CountAsync(s => s.IsActive);
        var teachersCount = await _db.Teachers.CountAsync(t => t.IsActive);
        var classesCount = await _db.Classes.CountAsync(c => c.IsActive);
        var adminPresentToday = await _attendance.GetPresentTodayCountAsync();

        var adminEnrollments = await _db.ClassEnrollments.CountAsync(e => e.IsActive);
        var adminMarkedAttendanceToday = await _db.AttendanceRecords
            .CountAsync(a => a.Date >= today && a.Date < tomorrow && a.Status != AttendanceStatus.None);
        var adminHifzSessionsThisWeek = await _db.HifzSessions.CountAsync(h => h.SessionDate >= weekStart && h.SessionDate < tomorrow);
        var adminPaymentsThisMonth = await _db.Payments.CountAsync(p => p.PaidAt >= monthStart && p.PaidAt < nextMonth);

        var adminAttendanceTrend = await BuildAttendanceTrendAsync(weekStart, tomorrow, null);
        var adminHifzTrend = await BuildHifzTrendAsync(weekStart, tomorrow, null);
        var adminAttendanceBreakdown = await BuildAttendanceBreakdownAsync(today, tomorrow, null);
        var adminGenderBreakdown = await GetStudentsByGenderAsync(null);
        var adminTopClasses = await BuildTopClassesAsync(null);
        var adminWorkQueue = await BuildWorkQueueAsync(null, today, tomorrow, null, canViewFinance);
        var adminAttentionItems = await GetAttentionItemsAsync(today.AddDays(-30), tomorrow, null, null, canViewFinance);
        var adminRecentActivity = await LoadRecentActivityAsync(today.AddDays(-14), null, null, canViewFinance);

        return new DashboardStats(
            studentsCount,
            teachersCount,
            classesCount,
            adminPresentToday,
            adminEnrollments,
            adminMarkedAttendanceToday,
            adminHifzSessionsThisWeek,
            adminPaymentsThisMonth,
            adminAttendanceTrend,
            adminHifzTrend,
            adminAttendanceBreakdown,
            adminGenderBreakdown,
            adminTopClasses,
            adminWorkQueue,
            adminAttentionItems,
            adminRecentActivity);
    }

    /// <summary>
    /// Collects up to 4 repeated-absence rows, then up to 3 students missing a parent phone, then,
    /// for finance users without a student filter, up to 3 students with no payments. The final
    /// Take(7) keeps that order, so the later groups are the ones cut. For example, 4 absence rows
    /// plus 3 phone rows fill all 7 places, and no payment rows appear.
    /// </summary>
    public async Task<IReadOnlyList<DashboardInsightItem>> GetAttentionItemsAsync(
        DateTime from,
        DateTime to,
        IReadOnlyCollection<int>? classIds,
        IReadOnlyCollection<int>? studentIds,
        bool canViewFinance)
    {
        var insights = new List<DashboardInsightItem>();

        // Any status other than Present or Excused counts here, including None. Grouping by
        // student ID together with the names keeps two students who share a name apart.
        var repeatedAbsenceRows = await _db.AttendanceRecords
            .Where(a => a.Date >= from && a.Date < to &&
                       a.Status != AttendanceStatus.Present &&
                       a.Status != AttendanceStatus.Excused &&
                       (classIds == null || classIds.Contains(a.SchoolClassId)))
            .GroupBy(a => new { a.StudentId, FirstName = a.Student.FirstName, LastName = a.Student.LastName })
            .Select(g => new
            {
                FirstName = g.Key.FirstName,
                LastName = g.Key.LastName,
                Count = g.Count(),
                LastDate = g.Max(a => a.Date)
            })
            .OrderByDescending(row => row.Count)
            .ThenByDescending(row => row.LastDate)
            .Take(4)
            .ToListAsync();

        // The row's count and last absence date become the item's text. The last date also serves
        // as its timestamp.
        insights.AddRange(repeatedAbsenceRows.Select(row => new DashboardInsightItem(
            "RepeatedAbsence",
            FormatName(row.FirstName, row.LastName),
            row.LastDate.ToString("yyyy-MM-dd"),
            row.Count.ToString(),
            row.LastDate
        )));

        // Only rows whose ParentPhone equals the empty string match. Results are sorted by last
        // name, then first name, and limited to 3 in the database.
        var missingParentPhone = await _db.Students
            .Where(s => s.IsActive &&
                       (studentIds == null || studentIds.Contains(s.Id)) &&
                       s.ParentPhone == string.Empty)
            .OrderBy(s => s.LastName)
            .ThenBy(s => s.FirstName)
            .Take(3)
            .Select(s => new
            {
                FirstName = s.FirstName,
                LastName = s.LastName,
                ParentName = s.ParentName
            })
            .ToListAsync();

        insights.AddRange(missingParentPhone.Select(student => new DashboardInsightItem(
            "MissingParentPhone",
            FormatName(student.FirstName, student.LastName),
            student.ParentName,
            "!",
            null
        )));

        // Students with no payment rows come oldest-enrolled first. This block is skipped whenever
        // a student filter is given.
        if (canViewFinance && studentIds == null)
        {
            var noPaymentHistory = await _db.Students
                .Where(s => s.IsActive &&
                           !_db.Payments.Any(p => p.StudentId == s.Id))
                .OrderBy(s => s.EnrollmentDate)
                .Take(3)
                .Select(s => new
                {
                    FirstName = s.FirstName,
                    LastName = s.LastName,
                    EnrollmentDate = s.EnrollmentDate
                })
                .ToListAsync();

            insights.AddRange(noPaymentHistory.Select(student => new DashboardInsightItem(
                "NoPaymentHistory",
                FormatName(student.FirstName, student.LastName),
                student.EnrollmentDate.ToString("yyyy-MM-dd"),
                "0",
                student.EnrollmentDate
            )));
        }

        // With at most 4 + 3 + 3 items, this cap only matters when all three groups are present.
        return insights
            .Take(7)
            .ToList();
    }

    // ─────────────────────────────────────────────────────────────────────
    //  Breakdown
    // ─────────────────────────────────────────────────────────────────────
    public async Task<IReadOnlyList<DashboardBreakdownItem>> GetStudentsByGenderAsync(
        IReadOnlyCollection<int>? studentIds = null)
    {
        // Grouping runs in the database. Sorting by the enum value happens in memory afterwards. A
        // gender with no active students is simply absent from the list, not listed as zero.
        var rows = await _db.Students
            .Where(s => s.IsActive && (studentIds == null || studentIds.Contains(s.Id)))
            .GroupBy(s => s.Gender)
            .Select(g => new { Gender = g.Key, Count = g.Count() })
            .ToListAsync();

        return rows
            .OrderBy(row => row.Gender)
            .Select(row => new DashboardBreakdownItem(row.Gender.ToString(), row.Count))
            .ToList();
    }

    /// <summary>
    /// Merges up to 4 new students, 4 payments (finance users without a student filter only), 4
    /// hifz sessions and 4 attendance groups. It then keeps the 7 newest by timestamp. The student
    /// filter applies to students and sessions, while the class filter applies only to attendance.
    /// </summary>
    private async Task<IReadOnlyList<DashboardInsightItem>> LoadRecentActivityAsync(
        DateTime from,
        IReadOnlyCollection<int>? studentIds,
        IReadOnlyCollection<int>? classIds,
        bool canViewFinance)
    {
        var items = new List<DashboardInsightItem>();

        var recentStudents = await _db.Students
            .Where(s => s.IsActive && s.CreatedAt >= from && (studentIds == null || studentIds.Contains(s.Id)))
            .OrderByDescending(s => s.CreatedAt)
            .Take(4)
            .Select(s => new { s.FirstName, s.LastName, s.CreatedAt })
            .ToListAsync();

        items.AddRange(recentStudents.Select(student => new DashboardInsightItem(
            "RecentStudent",
            FormatName(student.FirstName, student.LastName),
            student.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            "+",
            student.CreatedAt)));

        if (canViewFinance && studentIds == null)
        {
            // Include loads the student so the full name is available after the query. Payments of
            // inactive students are filtered out.
            var recentPayments = await _db.Payments
                .Include(p => p.Student)
                .Where(p => p.PaidAt >= from && p.Student!.IsActive)
                .OrderByDescending(p => p.PaidAt)
                .Take(4)
                .ToListAsync();

            items.AddRange(recentPayments.Select(payment => new DashboardInsightItem(
                "RecentPayment",
                payment.Student?.FullName ?? string.Empty,
                payment.PaidAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                $"{payment.Amount:N0} {payment.Currency}",
                payment.PaidAt)));
        }

        // Ties on session date are broken by creation time, so the session recorded last on a day
        // comes first. The item also carries the surah number and ayah range.
        var recentSessions = await _db.HifzSessions
            .Include(h => h.Student)
            .Where(h => h.SessionDate >= from && (studentIds == null || studentIds.Contains(h.StudentId)))
            .OrderByDescending(h => h.SessionDate)
            .ThenByDescending(h => h.CreatedAt)
            .Take(4)
            .ToListAsync();

        items.AddRange(recentSessions.Select(session => new DashboardInsightItem(
            "RecentHifz",
            session.Student?.FullName ?? string.Empty,
            $"{session.SurahName} {session.FromAyah}-{session.ToAyah}",
            session.SessionDate.ToString("yyyy-MM-dd"),
            session.SessionDate,
            session.SurahNumber,
            session.FromAyah,
            session.ToAyah,
            session.SurahName)));

        // Only the 40 most recently changed non-Present records are fetched. Grouping by class and
        // calendar day then happens in memory, so each group's count covers only rows among those
        // 40.
        var recentAttendance = await _db.AttendanceRecords
            .Include(a => a.SchoolClass)
            .Where(a => a.Date >= from && a.Status != AttendanceStatus.Present && (classIds == null || classIds.Contains(a.SchoolClassId)))
            .OrderByDescending(a => a.UpdatedAt ?? a.CreatedAt)
            .Take(40)
            .ToListAsync();

        // Each group's timestamp is its latest update-or-create time. For example, three absences
        // in one class on one day become a single item with value "3".
        items.AddRange(recentAttendance
            .GroupBy(a => new { a.SchoolClassId, ClassName = a.SchoolClass?.Name ?? string.Empty, Day = a.Date.Date })
            .Select(group => new DashboardInsightItem(
                "RecentAttendance",
                group.Key.ClassName,
                group.Key.Day.ToString("yyyy-MM-dd"),
                group.Count().ToString(),
                group.Max(item => item.UpdatedAt ?? item.CreatedAt)))
            .OrderByDescending(item => item.Timestamp)
            .Take(4));

        // An item with no timestamp sorts as DateTime.MinValue, so it falls to the end.
        return items.OrderByDescending(item => item.Timestamp ?? DateTime.MinValue).Take(7).ToList();
    }

    /// <summary>
    /// Lists classes still short of attendance today, then, when no student filter is given, active
    /// students with no active enrollment. The list is cut to 6 items for finance users and 5 for
    /// others.
    /// </summary>
    private async Task<IReadOnlyList<DashboardInsightItem>> BuildWorkQueueAsync(IReadOnlyCollection<int>? classIds, DateTime today, DateTime tomorrow, IReadOnlyCollection<int>? studentIds, bool canViewFinance)
    {
        var insights = new List<DashboardInsightItem>();
        // Null classIds means every active class; otherwise only the listed ones. Marked counts
        // today's records in [today, tomorrow) that are not None, so a None (not marked) record still
        // counts as unrecorded.
        var list = await _db.Classes.Where(c => c.IsActive && (classIds == null || classIds.Contains(c.Id))).Select(c => new
        {
            Id = c.Id,
            Name = c.Name,
            TeacherFirstName = (c.Teacher == null) ? string.Empty : c.Teacher.FirstName,
            TeacherLastName = (c.Teacher == null) ? string.Empty : c.Teacher.LastName,
            Expected = c.Enrollments.Count(e => e.IsActive && e.Student.IsActive),
            Marked = _db.AttendanceRecords.Count(a => a.SchoolClassId == c.Id && a.Date >= today && a.Date < tomorrow && a.Status != AttendanceStatus.None)
        }).ToListAsync();
        // A class is listed only when more students are expected than marked. The biggest gap
        // comes first, with ties by name. Expected 20 and Marked 15 give the value "5".
        foreach (var item in list.Where(row => row.Expected > row.Marked)
            .OrderByDescending(row => row.Expected - row.Marked)
            .ThenBy(row => row.Name)
            .Take(4))
        {
            insights.Add(new DashboardInsightItem("MissingAttendance", item.Name, FormatName(item.TeacherFirstName, item.TeacherLastName), (item.Expected - item.Marked).ToString(), today));
        }
        // Unassigned students are looked for only in the unscoped view, since a teacher's student
        // list holds enrolled students by definition.
        if (studentIds == null)
        {
            // Up to 3 active students with no active enrollment, sorted by last name then first
            // name, are shown with their parent phone. This item is built without a timestamp
            // argument.
            insights.AddRange(from student in await _db.Students.Where(s => s.IsActive && !_db.ClassEnrollments.Any(e => e.StudentId == s.Id && e.IsActive)).OrderBy(s => s.LastName).ThenBy(s => s.FirstName).Take(3)
                    .Select(s => new
                    {
                        s.FirstName,
                        s.LastName,
                        s.ParentPhone
                    })
                    .ToListAsync()
                select new DashboardInsightItem("UnassignedStudent", FormatName(student.FirstName, student.LastName), student.ParentPhone, "!"));
        }
        // At most 4 + 3 = 7 items can reach this point. The cap therefore drops the last one or
        // two unassigned students.
        return insights.Take(canViewFinance ? 6 : 5).ToList();
    }

    private async Task<IReadOnlyList<DashboardTrendPoint>> BuildAttendanceTrendAsync(DateTime from, DateTime to, IReadOnlyCollection<int>? classIds = null)
    {
        // Only the dates of Present records are loaded. The per-day counting happens in
        // BuildDailyTrend.
        var dates = await _db.AttendanceRecords
            .Where(a => a.Date >= from && a.Date < to
                && a.Status == AttendanceStatus.Present
                && (classIds == null || classIds.Contains(a.SchoolClassId)))
            .Select(a => a.Date)
            .ToListAsync();

        return BuildDailyTrend(from, dates);
    }

    private async Task<IReadOnlyList<DashboardTrendPoint>> BuildHifzTrendAsync(DateTime from, DateTime to, IReadOnlyCollection<int>? studentIds = null)
    {
        var dates = await _db.HifzSessions
            .Where(h => h.SessionDate >= from && h.SessionDate < to
                && (studentIds == null || studentIds.Contains(h.StudentId)))
            .Select(h => h.SessionDate)
            .ToListAsync();

        return BuildDailyTrend(from, dates);
    }

    /// <summary>
    /// Records with status None are excluded. Groups are sorted in memory by enum value, and each
    /// status's name comes from ToString.
    /// </summary>
    private async Task<IReadOnlyList<DashboardBreakdownItem>> BuildAttendanceBreakdownAsync(DateTime from, DateTime to, IReadOnlyCollection<int>? classIds = null)
    {
        return (await _db.AttendanceRecords
            .Where(a => a.Date >= from && a.Date < to
                && a.Status != AttendanceStatus.None
                && (classIds == null || classIds.Contains(a.SchoolClassId)))
            .GroupBy(a => a.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync())
            .OrderBy(row => row.Status)
            .Select(row => new DashboardBreakdownItem(row.Status.ToString(), row.Count))
            .ToList();
    }

    private async Task<IReadOnlyList<DashboardBreakdownItem>> BuildTopClassesAsync(IReadOnlyCollection<int>? classIds = null)
    {
        // Only classes with at least one active enrollment appear, ranked by that count. At most 6
        // are returned, and the order among tied classes is not fixed by the query.
        return (await _db.Classes.AsNoTracking()
            .Where(c => c.IsActive
                && (classIds == null || classIds.Contains(c.Id))
                && c.Enrollments.Any(e => e.IsActive))
            .Select(c => new
            {
                c.Name,
                Count = c.Enrollments.Count(e => e.IsActive)
            })
            .OrderByDescending(c => c.Count)
            .Take(6)
            .ToListAsync())
            .Select(row => new DashboardBreakdownItem(row.Name, row.Count))
            .ToList();
    }

    /// <summary>
    /// Always returns exactly seven points, starting at from.Date. Dates outside those seven days
    /// are counted but never read. A day with no dates gets 0 from GetValueOrDefault. Two dates on
    /// day one and one on day six give 0,2,0,0,0,0,1.
    /// </summary>
    private static IReadOnlyList<DashboardTrendPoint> BuildDailyTrend(DateTime from, IEnumerable<DateTime> dates)
    {
        var counts = dates
            .GroupBy(date => date.Date)
            .ToDictionary(group => group.Key, group => group.Count());

        return Enumerable.Range(0, 7)
            .Select(offset =>
            {
                var day = from.Date.AddDays(offset);
                // The label is the abbreviated weekday name under the current culture, so it
                // changes with the thread's culture settings.
                return new DashboardTrendPoint(day.ToString("ddd"), counts.GetValueOrDefault(day));
            })
            .ToList();
    }

    /// <summary>
    /// Trim removes the gap when one part is empty: a first name alone comes out without a trailing
    /// space, and two empty parts give an empty string.
    /// </summary>
    private static string FormatName(string firstName, string lastName)
        => $"{firstName} {lastName}".Trim();
}
