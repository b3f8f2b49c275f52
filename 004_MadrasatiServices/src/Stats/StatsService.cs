using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Madrasati.Data;
using Madrasati.Domain.Enums;
using Madrasati.Services.Attendance;
using Madrasati.Services.Security;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Stats;

public class StatsService : IStatsService
{
    private readonly AppDbContext _db;
    private readonly IAttendanceService _attendance;
    private readonly ICurrentUserContext _user;

    public StatsService(AppDbContext db, IAttendanceService attendance, ICurrentUserContext user)
    {
        _db = db;
        _attendance = attendance;
        _user = user;
    }

    public async Task<DashboardStats> GetDashboardAsync()
    {
        // All day boundaries are UTC calendar days; records stored in local time near midnight can
        // fall on the neighbouring day.
        var today = DateTime.UtcNow.Date;
        var tomorrow = today.AddDays(1);
        // DayOfWeek counts from Sunday as 0, so the week runs Sunday to Saturday. For example,
        // Wednesday 2 gives 2 - 3 = Sunday the previous day offset; on a Sunday weekStart is today
        // itself.
        var weekStart = today.AddDays(-(int)today.DayOfWeek);
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var nextMonth = monthStart.AddMonths(1);
        var sevenDayWindow = today.AddDays(-6);
        // Finance figures are computed only for these roles; every finance query below returns
        // zero or an empty list otherwise rather than hiding values later.
        var canViewFinance = _user.IsSuperAdmin
            || _user.Role.Equals(Permissions.Roles.Director, StringComparison.OrdinalIgnoreCase)
            || _user.Role.Equals(Permissions.Roles.Accountant, StringComparison.OrdinalIgnoreCase);

        var teacherId = _user.TeacherId;
        IReadOnlyList<int> classIdList = Array.Empty<int>();
        if (teacherId.HasValue)
        {
            classIdList = await _db.TeacherClasses.AsNoTracking()
                .Where(a => a.TeacherId == teacherId && a.IsActive)
                .Select(a => a.SchoolClassId)
                .ToListAsync();
        }

        // Null means "no scoping" and every later filter skips its class check; an empty list
        // means a teacher with no active classes, so those filters match nothing. Keep this
        // distinction: turning an empty list into null would show a class-less teacher the whole
        // school.
        var scopedClassIds = teacherId.HasValue ? classIdList : null;
        // Stays null for unscoped users. For a teacher it holds the distinct students actively
        // enrolled in their classes, possibly empty, and is reused as the student filter and as
        // TotalStudents.
        IReadOnlyList<int>? studentIdList = null;
        if (scopedClassIds != null)
        {
            studentIdList = await _db.Enrollments.AsNoTracking()
                .Where(e => scopedClassIds.Contains(e.SchoolClassId) && e.IsActive)
                .Select(e => e.StudentId)
                .Distinct()
                .ToListAsync();
        }

        // These rates come from the attendance service and receive no class scope, so for a
        // teacher they need not match the scoped counts beside them.
        var todayAttendancePct = await _attendance.GetClassAttendanceRateAsync(today);
        var weekAttendancePct = await _attendance.GetClassAttendanceRateAsync(weekStart);

        // This sum is not gated by canViewFinance, unlike the paid total. Casting to decimal?
        // makes an empty set return null, which becomes 0 instead of throwing.
        var feesDueThisMonth = await _db.Enrollments.AsNoTracking()
            .Where(e => e.IsActive
                && (scopedClassIds == null || scopedClassIds.Contains(e.SchoolClassId))
                && (studentIdList == null || studentIdList.Contains(e.StudentId)))
            .SumAsync(e => (decimal?)e.MonthlyFee) ?? 0;

        var paid = canViewFinance
            ? await _db.Payments.AsNoTracking()
                .Where(p => !p.IsDeleted
                    && p.PaidAt >= monthStart
                    && p.PaidAt < nextMonth
                    && (scopedClassIds == null || (p.Enrollment != null && scopedClassIds.Contains(p.Enrollment.SchoolClassId))))
                .SumAsync(p => (decimal?)p.Amount) ?? 0
            : 0;

        // Counts sessions from weekStart on with no upper bound, so future-dated sessions are
        // included.
        var hifzWeek = await _db.HifzSessions.AsNoTracking()
            .Where(h => h.SessionDate >= weekStart
                && (teacherId == null || h.TeacherId == teacherId)
                && (studentIdList == null || studentIdList.Contains(h.StudentId)))
            .CountAsync();

        // An invoice counts as overdue when its period end, or its due date when there is no
        // period end, is strictly before today. The work queue uses "<= today", so an invoice due
        // today appears there but is not counted here.
        var outstandingCount = canViewFinance
            ? await _db.Invoices.AsNoTracking()
                .Where(i => !i.IsDeleted
                    && !i.IsWaived
                    && i.Status != InvoiceStatus.Paid
                    && i.Status != InvoiceStatus.Cancelled
                    && i.BalanceDue > 0
                    && (i.PeriodUntil ?? i.DueDate) < today
                    && (scopedClassIds == null || (i.Enrollment != null && scopedClassIds.Contains(i.Enrollment.SchoolClassId))))
                .CountAsync()
            : 0;

        // A student counts once when they have two or more Absent records dated within the seven
        // days ending today. Grouping also on the names keeps the key the same as in the work
        // queue query, and Distinct guards against one student id carrying two name pairs.
        var repeatAbsenceCount = await _db.AttendanceRecords.AsNoTracking()
            .Where(a => a.Date >= sevenDayWindow
                && a.Date < tomorrow
                && a.Status == AttendanceStatus.Absent
                && (scopedClassIds == null || scopedClassIds.Contains(a.SchoolClassId))
                && (studentIdList == null || studentIdList.Contains(a.StudentId)))
            .GroupBy(a => new { a.StudentId, a.Student!.FirstName, a.Student.LastName })
            .Where(g => g.Count() >= 2)
            .Select(g => g.Key.StudentId)
            .Distinct()
            .CountAsync();

        // Groups are built only from sessions inside the window, so a group always holds at least
        // one row and "Count() == 0" never matches; this value is always zero as written.
        var lowHifzCount = await _db.HifzSessions.AsNoTracking()
            .Where(h => h.SessionDate >= sevenDayWindow
                && h.SessionDate < today.AddDays(1)
                && (teacherId == null || h.TeacherId == teacherId)
                && (studentIdList == null || studentIdList.Contains(h.StudentId)))
            .GroupBy(h => h.StudentId)
            .Where(g => g.Count() == 0)
            .CountAsync();

        var workQueue = await BuildWorkQueueAsync(today, tomorrow, scopedClassIds, studentIdList, canViewFinance);
        var attentionItems = await BuildAttentionItemsAsync(today.AddDays(-6), today.AddDays(1), scopedClassIds, studentIdList, canViewFinance);
        var recentActivity = await BuildRecentActivityAsync(today.AddDays(-6), scopedClassIds, studentIdList, canViewFinance);
        var attendanceTrend = await BuildAttendanceTrendAsync(weekStart, weekStart.AddDays(7), scopedClassIds);
        var hifzTrend = await BuildHifzTrendAsync(weekStart, weekStart.AddDays(7), studentIdList);
        var attendanceBreakdown = await BuildAttendanceBreakdownAsync(monthStart, nextMonth, scopedClassIds);
        var genderBreakdown = await BuildGenderBreakdownAsync(studentIdList);
        var topClasses = await BuildTopClassesAsync(scopedClassIds);

        // Schools and teachers are always counted school-wide, even for a scoped teacher; students
        // and classes use the scoped lists when they exist.
        return new DashboardStats
        {
            TotalSchools = await _db.Schools.CountAsync(s => !s.IsDeleted),
            TotalStudents = studentIdList?.Count
                ?? await _db.Students.CountAsync(s => !s.IsDeleted),
            TotalTeachers = await _db.Teachers.CountAsync(t => !t.IsDeleted),
            TotalClasses = scopedClassIds?.Count
                ?? await _db.SchoolClasses.CountAsync(c => !c.IsDeleted),
            TodayAttendancePercent = todayAttendancePct,
            WeekAttendancePercent = weekAttendancePct,
            FeesDueThisMonth = feesDueThisMonth,
            FeesPaidThisMonth = paid,
            HifzSessionsThisWeek = hifzWeek,
            OutstandingInvoicesCount = outstandingCount,
            RepeatAbsenceStudentsCount = repeatAbsenceCount,
            LowHifzStudentsCount = lowHifzCount,
            CanViewFinance = canViewFinance,
            WorkQueue = workQueue,
            AttentionItems = attentionItems,
            RecentActivity = recentActivity,
            AttendanceTrend = attendanceTrend,
            HifzTrend = hifzTrend,
            AttendanceBreakdown = attendanceBreakdown,
            GenderBreakdown = genderBreakdown,
            TopClasses = topClasses
        };
    }

    /// <summary>
    /// Gathers up to 20 to-do items per category in a fixed order: overdue fees, missing parent
    /// phones, students in classes without a class teacher, repeated absences, then no recent hifz.
    /// The final Take(20) keeps only the first 20, so a full earlier category hides all later ones.
    /// </summary>
    private async Task<IReadOnlyList<DashboardInsightItem>> BuildWorkQueueAsync(
        DateTime today,
        DateTime tomorrow,
        IReadOnlyCollection<int>? classIds = null,
        IReadOnlyCollection<int>? studentIds = null,
        bool canViewFinance = false)
    {
        var queue = new List<DashboardInsightItem>();

        var dueInvoices = canViewFinance
            ? await _db.Invoices.AsNoTracking()
                .Where(i => !i.IsDeleted
                    && !i.IsWaived
                    && i.Status != InvoiceStatus.Paid
                    && i.Status != InvoiceStatus.Cancelled
                    && i.BalanceDue > 0
                    && (i.PeriodUntil ?? i.DueDate) <= today
                    && (classIds == null || (i.Enrollment != null && classIds.Contains(i.Enrollment.SchoolClassId)))
                    && (studentIds == null || i.StudentId == null || studentIds.Contains(i.StudentId.Value)))
                .OrderBy(i => i.DueDate)
                .Take(20)
                .ToListAsync()
            : new List<Madrasati.Domain.Entities.Invoice>();

        queue.AddRange(dueInvoices.Select(i => new DashboardInsightItem(
            "OverdueFees",
            i.BillToName,
            (i.PeriodUntil ?? i.DueDate).ToString("yyyy-MM-dd"),
            $"{i.BalanceDue:N0} {i.Currency}",
            i.PeriodUntil ?? i.DueDate)));

        var missingParentPhones = await _db.Enrollments.AsNoTracking()
            .Where(e => e.IsActive
                && string.IsNullOrWhiteSpace(e.Student!.ParentPhone)
                && (classIds == null || classIds.Contains(e.SchoolClassId))
                && (studentIds == null || studentIds.Contains(e.StudentId)))
            .Select(e => new { e.Student!.FirstName, e.Student.LastName, e.Student.ParentPhone })
            .Distinct()
            .Take(20)
            .ToListAsync();

        queue.AddRange(missingParentPhones.Select(s => new DashboardInsightItem(
            "MissingParentPhone",
            FormatName(s.FirstName, s.LastName),
            s.ParentPhone,
            "!")));

        var unassigned = await _db.Enrollments.AsNoTracking()
            .Where(e => e.IsActive
                && e.SchoolClass!.ClassTeacherId == null
                && (classIds == null || classIds.Contains(e.SchoolClassId))
                && (studentIds == null || studentIds.Contains(e.StudentId)))
            .Select(e => new { e.Student!.FirstName, e.Student.LastName, e.Student.ParentPhone })
            .Distinct()
            .Take(20)
            .ToListAsync();

        queue.AddRange(unassigned.Select(s => new DashboardInsightItem(
            "UnassignedStudent",
            FormatName(s.FirstName, s.LastName),
            s.ParentPhone,
            "!")));

        var repeatedAbsence = await _db.AttendanceRecords.AsNoTracking()
            .Where(a => a.Date >= today.AddDays(-6)
                && a.Date < tomorrow
                && a.Status == AttendanceStatus.Absent
                && (classIds == null || classIds.Contains(a.SchoolClassId))
                && (studentIds == null || studentIds.Contains(a.StudentId)))
            .GroupBy(a => new { a.StudentId, a.Student!.FirstName, a.Student.LastName })
            .Where(g => g.Count() >= 2)
            .OrderByDescending(g => g.Count())
            .Take(20)
            .Select(g => new
            {
                g.Key.StudentId,
                g.Key.FirstName,
                g.Key.LastName,
                Count = g.Count(),
                LastDate = g.Max(a => a.Date)
            })
            .ToListAsync();

        queue.AddRange(repeatedAbsence.Select(a => new DashboardInsightItem(
            "RepeatedAbsence",
            FormatName(a.FirstName, a.LastName),
            a.LastDate.ToString("yyyy-MM-dd"),
            a.Count.ToString(),
            a.LastDate)));

        var noHifz = await _db.Enrollments.AsNoTracking()
            .Where(e => e.IsActive
                && e.Student!.IsHifzStudent
                && (classIds == null || classIds.Contains(e.SchoolClassId))
                && (studentIds == null || studentIds.Contains(e.StudentId)))
            .Where(e => _db.HifzSessions.Count(h => h.StudentId == e.StudentId && h.SessionDate >= today.AddDays(-6)) == 0)
            .Select(e => new { e.Student!.FirstName, e.Student.LastName, e.Student.ParentPhone })
            .Distinct()
            .Take(20)
            .ToListAsync();

        queue.AddRange(noHifz.Select(s => new DashboardInsightItem(
            "NoRecentHifz",
            FormatName(s.FirstName, s.LastName),
            s.ParentPhone,
            "!")));

        return queue
            .Take(20)
            .ToList();
    }

    /// <summary>
    /// Like the work queue but capped at 8 per category and 8 overall, in this order: repeated
    /// absences, missing phones, no payment history, overdue fees, no recent hifz.
    /// </summary>
    private async Task<IReadOnlyList<DashboardInsightItem>> BuildAttentionItemsAsync(
        DateTime from,
        DateTime to,
        IReadOnlyCollection<int>? classIds = null,
        IReadOnlyCollection<int>? studentIds = null,
        bool canViewFinance = false)
    {
        var items = new List<DashboardInsightItem>();

        var repeatedAbsences = await _db.AttendanceRecords.AsNoTracking()
            .Where(a => a.Date >= from
                && a.Date < to
                && a.Status == AttendanceStatus.Absent
                && (classIds == null || classIds.Contains(a.SchoolClassId))
                && (studentIds == null || studentIds.Contains(a.StudentId)))
            .GroupBy(a => new { a.StudentId, a.Student!.FirstName, a.Student.LastName })
            .Where(g => g.Count() >= 2)
            .Select(g => new
            {
                g.Key.FirstName,
                g.Key.LastName,
                Count = g.Count(),
                LastDate = g.Max(a => a.Date)
            })
            .OrderByDescending(a => a.Count)
            .Take(8)
            .ToListAsync();

        items.AddRange(repeatedAbsences.Select(a => new DashboardInsightItem(
            "RepeatedAbsence",
            FormatName(a.FirstName, a.LastName),
            a.LastDate.ToString("yyyy-MM-dd"),
            a.Count.ToString(),
            a.LastDate)));

        var missingParentPhones = await _db.Enrollments.AsNoTracking()
            .Where(e => e.IsActive
                && string.IsNullOrWhiteSpace(e.Student!.ParentPhone)
                && (classIds == null || classIds.Contains(e.SchoolClassId))
                && (studentIds == null || studentIds.Contains(e.StudentId)))
            .Select(e => new
            {
                e.Student!.FirstName,
                e.Student.LastName,
                e.Student.ParentName
            })
            .Distinct()
            .Take(8)
            .ToListAsync();

        items.AddRange(missingParentPhones.Select(s => new DashboardInsightItem(
            "MissingParentPhone",
            FormatName(s.FirstName, s.LastName),
            s.ParentName,
            "!")));

        var noPayments = await _db.Enrollments.AsNoTracking()
            .Where(e => e.IsActive
                && !_db.Payments.Any(p => !p.IsDeleted && p.Student != null && p.Student.Id == e.StudentId)
                && (classIds == null || classIds.Contains(e.SchoolClassId))
                && (studentIds == null || studentIds.Contains(e.StudentId)))
            .Select(e => new
            {
                e.Student!.FirstName,
                e.Student.LastName,
                e.EnrollmentDate
            })
            .Distinct()
            .Take(8)
            .ToListAsync();

        items.AddRange(noPayments.Select(s => new DashboardInsightItem(
            "NoPaymentHistory",
            FormatName(s.FirstName, s.LastName),
            s.EnrollmentDate.ToString("yyyy-MM-dd"),
            "0",
            s.EnrollmentDate)));

        var overdueInvoices = canViewFinance
            ? await _db.Invoices.AsNoTracking()
                .Where(i => !i.IsDeleted
                    && !i.IsWaived
                    && i.Status != InvoiceStatus.Paid
                    && i.Status != InvoiceStatus.Cancelled
                    && i.BalanceDue > 0
                    && (i.PeriodUntil ?? i.DueDate) <= DateTime.UtcNow.Date
                    && (classIds == null || (i.Enrollment != null && classIds.Contains(i.Enrollment.SchoolClassId)))
                    && (studentIds == null || i.StudentId == null || studentIds.Contains(i.StudentId.Value)))
                .OrderBy(i => i.DueDate)
                .Take(8)
                .ToListAsync()
            : new List<Madrasati.Domain.Entities.Invoice>();

        items.AddRange(overdueInvoices.Select(i =>
        {
            DateTime? dueDate = i.PeriodUntil ?? i.DueDate;
            return new DashboardInsightItem(
                "OverdueFees",
                i.BillToName,
                dueDate.Value.ToString("yyyy-MM-dd"),
                $"{i.BalanceDue:N0} {i.Currency}",
                dueDate.Value);
        }));

        var noHifzStudents = await _db.Enrollments.AsNoTracking()
            .Where(e => e.IsActive
                && e.Student!.IsHifzStudent
                && (classIds == null || classIds.Contains(e.SchoolClassId))
                && (studentIds == null || studentIds.Contains(e.StudentId)))
            .Where(e => _db.HifzSessions.Count(h => h.StudentId == e.StudentId && h.SessionDate >= from) == 0)
            .Select(e => new { e.Student!.FirstName, e.Student.LastName, e.EnrollmentDate })
            .Distinct()
            .Take(8)
            .ToListAsync();

        items.AddRange(noHifzStudents.Select(s => new DashboardInsightItem(
            "NoRecentHifz",
            FormatName(s.FirstName, s.LastName),
            s.EnrollmentDate.ToString("yyyy-MM-dd"),
            s.EnrollmentDate.ToString("yyyy-MM-dd"),
            s.EnrollmentDate)));

        return items
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Takes up to 5 new students, 5 payments and 5 hifz sessions plus one entry per class and day
    /// of attendance, then returns the 10 newest by timestamp.
    /// </summary>
    private async Task<IReadOnlyList<DashboardInsightItem>> BuildRecentActivityAsync(
        DateTime from,
        IReadOnlyCollection<int>? classIds = null,
        IReadOnlyCollection<int>? studentIds = null,
        bool canViewFinance = false)
    {
        var activity = new List<DashboardInsightItem>();

        var newStudents = await _db.Students.AsNoTracking()
            .Where(s => !s.IsDeleted
                && s.CreatedAt >= from
                && (studentIds == null || studentIds.Contains(s.Id)))
            .OrderByDescending(s => s.CreatedAt)
            .Take(5)
            .Select(s => new { s.FirstName, s.LastName, s.CreatedAt })
            .ToListAsync();

        activity.AddRange(newStudents.Select(s => new DashboardInsightItem(
            "RecentStudent",
            FormatName(s.FirstName, s.LastName),
            s.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            "+",
            s.CreatedAt)));

        var payments = canViewFinance
            ? await _db.Payments.AsNoTracking()
                .Include(p => p.Student)
                .Where(p => !p.IsDeleted
                    && p.PaidAt >= from
                    && (classIds == null || (p.Enrollment != null && classIds.Contains(p.Enrollment.SchoolClassId)))
                    && (studentIds == null || (p.Student != null && studentIds.Contains(p.Student.Id))))
                .OrderByDescending(p => p.PaidAt)
                .Take(5)
                .ToListAsync()
            : new List<Madrasati.Domain.Entities.Payment>();

        activity.AddRange(payments.Select(p => new DashboardInsightItem(
            "RecentPayment",
            p.Student?.FullName ?? string.Empty,
            p.PaidAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            $"{p.Amount:N0} {p.Currency}",
            p.PaidAt)));

        var hifzSessions = await _db.HifzSessions.AsNoTracking()
            .Include(h => h.Student)
            .Where(h => h.SessionDate >= from
                && (studentIds == null || studentIds.Contains(h.StudentId)))
            .OrderByDescending(h => h.SessionDate)
            .Take(5)
            .ToListAsync();

        activity.AddRange(hifzSessions.Select(h => new DashboardInsightItem(
            "RecentHifz",
            h.Student?.FullName ?? string.Empty,
            $"{h.SurahName} {h.FromAyah}-{h.ToAyah}",
            h.SessionDate.ToString("yyyy-MM-dd"),
            h.SessionDate,
            h.SurahNumber,
            h.FromAyah,
            h.ToAyah,
            h.SurahName)));

        // This loads every matching attendance row into memory before grouping, so the cost grows
        // with the number of records in the window.
        var attendanceRecords = await _db.AttendanceRecords.AsNoTracking()
            .Include(a => a.SchoolClass)
            .Where(a => a.Date >= from
                && (classIds == null || classIds.Contains(a.SchoolClassId))
                && (studentIds == null || studentIds.Contains(a.StudentId)))
            .ToListAsync();

        activity.AddRange(attendanceRecords
            .GroupBy(a => new { a.SchoolClassId, ClassName = a.SchoolClass?.Name ?? string.Empty, Day = a.Date.Date })
            .Select(group => new DashboardInsightItem(
                "RecentAttendance",
                group.Key.ClassName,
                group.Key.Day.ToString("yyyy-MM-dd"),
                group.Count().ToString(),
                group.Max(item => item.UpdatedAt ?? item.CreatedAt))));

        return activity
            .OrderByDescending(item => item.Timestamp ?? DateTime.MinValue)
            .Take(10)
            .ToList();
    }

    private async Task<IReadOnlyList<DashboardTrendPoint>> BuildAttendanceTrendAsync(DateTime from, DateTime to, IReadOnlyCollection<int>? classIds = null)
    {
        // Only Present records are counted, one point per record, so the trend shows the number of
        // students present each day, not a rate.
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

    private async Task<IReadOnlyList<DashboardBreakdownItem>> BuildAttendanceBreakdownAsync(DateTime from, DateTime to, IReadOnlyCollection<int>? classIds = null)
    {
        // Grouping runs in the database; sorting by the enum value happens in memory after the
        // small grouped list is loaded.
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

    private async Task<IReadOnlyList<DashboardBreakdownItem>> BuildGenderBreakdownAsync(IReadOnlyCollection<int>? studentIds = null)
    {
        return (await _db.Students.AsNoTracking()
            .Where(s => !s.IsDeleted && (studentIds == null || studentIds.Contains(s.Id)))
            .GroupBy(s => s.Gender)
            .Select(g => new { Gender = g.Key, Count = g.Count() })
            .ToListAsync())
            .OrderBy(row => row.Gender)
            .Select(row => new DashboardBreakdownItem(row.Gender.ToString(), row.Count))
            .ToList();
    }

    private async Task<IReadOnlyList<DashboardBreakdownItem>> BuildTopClassesAsync(IReadOnlyCollection<int>? classIds = null)
    {
        // Classes with no active enrollment are excluded, so at most 6 classes, each with at least
        // one active student, ordered by active enrollment count.
        return (await _db.SchoolClasses.AsNoTracking()
            .Where(c => !c.IsDeleted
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
    /// Always returns exactly 7 points starting at from.Date, with zero for days that have no data.
    /// Dates outside those 7 days are ignored. Labels use the current culture's short day name.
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
                return new DashboardTrendPoint(day.ToString("ddd"), counts.GetValueOrDefault(day));
            })
            .ToList();
    }

    /// <summary>
    /// Trim removes the joining space when either name part is empty.
    /// </summary>
    private static string FormatName(string firstName, string lastName)
        => $"{firstName} {lastName}".Trim();
}
