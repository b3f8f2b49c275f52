using Madrasati.Domain;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Stats;

public partial class StatsService : IStatsService
{
    public async Task<DashboardStats> GetDashboardStatsAsync(CancellationToken ct = default)
    {
        var totalStudents = await _db.Students.CountAsync(s => s.IsActive, ct);
        var totalApplications = await _db.Applications.CountAsync(a => a.Status != ApplicationStatus.Cancelled, ct);
        var pendingApplications = await _db.Applications.CountAsync(a =>
            a.Status == ApplicationStatus.Submitted ||
            a.Status == ApplicationStatus.UnderReview ||
            a.Status == ApplicationStatus.Exam, ct);
        var approvedApplications = await _db.Applications.CountAsync(a =>
            a.Status == ApplicationStatus.Accepted ||
            a.Status == ApplicationStatus.Enrolled, ct);
        var rejectedApplications = await _db.Applications.CountAsync(a => a.Status == ApplicationStatus.Rejected, ct);

        // Invoices are loaded into memory and summed there, so RemainingAmount need not translate
        // to SQL.
        var invoices = await _db.Invoices
            .Where(i => i.Status != InvoiceStatus.Cancelled)
            .ToListAsync(ct);

        // Revenue is the invoiced total of non-cancelled invoices, not the amount collected.
        var totalRevenue = invoices.Sum(i => i.TotalAmount);
        var unpaidInvoices = invoices.Where(i => i.RemainingAmount > 0).ToList();
        var totalBalance = unpaidInvoices.Sum(i => i.RemainingAmount);

        var thirtyDaysAgo = DateTime.UtcNow.AddDays(-30);
        var recentApplications = await _db.Applications.CountAsync(a => a.SubmittedAt >= thirtyDaysAgo, ct);

        return new DashboardStats
        {
            TotalStudents = totalStudents,
            TotalApplications = totalApplications,
            PendingApplications = pendingApplications,
            ApprovedApplications = approvedApplications,
            RejectedApplications = rejectedApplications,
            TotalRevenue = totalRevenue,
            TotalOutstandingBalance = totalBalance,
            UnpaidInvoicesCount = unpaidInvoices.Count,
            RecentApplicationsCount = recentApplications,
            TotalClasses = await _db.Classes.CountAsync(c => c.IsActive, ct)
        };
    }

    public async Task<IReadOnlyList<DashboardBreakdownItem>> GetStudentDistributionByGenderAsync(
        IReadOnlyCollection<int>? classIds = null)
    {
        // Despite the method name, this returns the three active classes with the most active
        // enrolments, with ties broken by name. The classIds filter is applied in the query.
        var rows = await _db.Classes
            .Where(c => c.IsActive && (classIds == null || classIds.Contains(c.Id)))
            .Select(c => new
            {
                c.Name,
                Count = c.Enrollments.Count(e => e.IsActive)
            })
            .OrderByDescending(item => item.Count)
            .ThenBy(item => item.Name)
            .Take(3)
            .ToListAsync();

        return rows
            .Select(row => new DashboardBreakdownItem(row.Name, row.Count))
            .ToList();
    }

    public async Task<IReadOnlyList<DashboardInsightItem>> GetDashboardInsightsAsync(
        IReadOnlyCollection<int>? classIds = null,
        IReadOnlyCollection<int>? studentIds = null,
        DateTime? today = null,
        bool canViewFinance = true,
        CancellationToken ct = default)
    {
        // The time part is dropped so the day window runs from midnight to the next midnight.
        // Presence logs compare their UTC timestamps against this same local-or-given date.
        var referenceDate = (today ?? DateTime.Today).Date;
        var tomorrow = referenceDate.AddDays(1);
        var items = new List<DashboardInsightItem>();

        var classAttendanceRows = await _db.AttendanceRecords
            .Where(r => r.Date >= referenceDate && r.Date < tomorrow)
            .Where(r => studentIds == null || studentIds.Contains(r.StudentId))
            .Where(r => classIds == null || (r.ClassId.HasValue && classIds.Contains(r.ClassId.Value)))
            .Select(r => new { r.Status, r.Student!.LastName, r.Student.FirstName, r.StudentId })
            .OrderBy(r => r.LastName ?? r.FirstName)
            .ToListAsync(ct);

        // An empty studentIds list means the caller may see no students, so the presence query is
        // skipped rather than run with an empty filter.
        var canLoadPresenceRows = studentIds == null || studentIds.Count > 0;
        var presenceRows = canLoadPresenceRows
            ? await _db.StudentPresenceLogs
                .Where(r => r.OccurredAtUtc >= referenceDate && r.OccurredAtUtc < tomorrow)
                .Where(r => studentIds == null || studentIds.Contains(r.StudentId))
                .Select(r => new { r.EventType, r.Student!.LastName, r.Student.FirstName, r.StudentId })
                .ToListAsync(ct)
            : [];

        // Present and Late class records both count as physically present for the head count.
        var presentStudentIds = classAttendanceRows
            .Where(r => r.Status is AttendanceStatus.Present or AttendanceStatus.Late)
            .Select(r => r.StudentId)
            .ToHashSet();

        // Check-ins are applied before check-outs, so any check-out today removes the student even
        // if a later check-in occurred; event times are not compared.
        foreach (var row in presenceRows.Where(r => r.EventType == StudentPresenceEventType.CheckIn))
            presentStudentIds.Add(row.StudentId);
        foreach (var row in presenceRows.Where(r => r.EventType == StudentPresenceEventType.CheckOut))
            presentStudentIds.Remove(row.StudentId);

        var presentCount = presentStudentIds.Count;
        items.Add(new DashboardInsightItem("أعداد الحضور", presentCount.ToString(), $"{presentCount} طالب حاضر في {referenceDate:yyyy-MM-dd}"));

        var absentCount = 0;
        var lateCount = 0;
        var excusedCount = 0;

        // Absence, lateness and excuse counts stay zero when either filter is an empty list; a
        // null filter means no restriction.
        if (classIds is not { Count: 0 } && (studentIds == null || studentIds.Count > 0))
        {
            // Distinct keeps a student enrolled in several filtered classes from being counted
            // more than once.
            var enrolledStudents = await _db.ClassEnrollments
                .Where(e => e.IsActive)
                .Where(e => classIds == null || classIds.Contains(e.SchoolClassId))
                .Where(e => studentIds == null || studentIds.Contains(e.StudentId))
                .Select(e => e.Student!)
                .Where(s => s.IsActive)
                .Distinct()
                .ToListAsync(ct);

            // Collapses several class records for one student on the same day into one status, by
            // priority Present, then Excused, then Late, else Absent. For example, Late in one
            // period and Present in another gives Present.
            var classStatusByStudent = classAttendanceRows
                .GroupBy(r => r.StudentId)
                .Select(g => new
                {
                    StudentId = g.Key,
                    Status = g.Any(x => x.Status == AttendanceStatus.Present) ? AttendanceStatus.Present :
                        g.Any(x => x.Status == AttendanceStatus.Excused) ? AttendanceStatus.Excused :
                        g.Any(x => x.Status == AttendanceStatus.Late) ? AttendanceStatus.Late :
                        AttendanceStatus.Absent
                })
                .ToDictionary(x => x.StudentId, x => x.Status);

            foreach (var student in enrolledStudents.OrderBy(s => s.LastName ?? s.FirstName))
            {
                var statusFromClass = classStatusByStudent.GetValueOrDefault(student.Id);
                var statusFromGateway = presentStudentIds.Contains(student.Id)
                    ? AttendanceStatus.Present
                    : AttendanceStatus.Absent;

                // A class status of default (the enum's zero value) is treated as "no class
                // record" and falls back to the gateway. Otherwise a gateway check-in overrides a
                // non-present class status, so a student marked Late in class but checked in at
                // the gate counts as Present and is not counted late.
                var status = statusFromClass == default
                    ? statusFromGateway
                    : statusFromClass == AttendanceStatus.Present || statusFromGateway == AttendanceStatus.Present
                        ? AttendanceStatus.Present
                        : statusFromClass;

                switch (status)
                {
                    case AttendanceStatus.Absent:
                        absentCount++;
                        break;
                    case AttendanceStatus.Late:
                        lateCount++;
                        break;
                    case AttendanceStatus.Excused:
                        excusedCount++;
                        break;
                }
            }
        }

        items.Add(new DashboardInsightItem("أعداد الغياب", absentCount.ToString(), "حسب سجل الحضور والدفاتر الصفية"));
        items.Add(new DashboardInsightItem("أعداد التأخر", lateCount.ToString(), "من سجل الحضور"));
        items.Add(new DashboardInsightItem("الطلاب المعذورين", excusedCount.ToString(), "من سجل الحضور"));

        // Counts check-out events, not students, so a student who leaves twice adds two.
        var exitedCount = presenceRows.Count(r => r.EventType == StudentPresenceEventType.CheckOut);
        items.Add(new DashboardInsightItem("حركة الخروج", exitedCount.ToString(), "عدد حركات الخروج اليوم"));

        // With no student filter, every active student is treated as a transport rider, so the
        // rider total and percentages use all active students; the class filter is not applied
        // here.
        var transportStudentIds = studentIds ?? await _db.Students
            .Where(s => s.IsActive)
            .Select(s => s.Id)
            .ToListAsync(ct);

        var transportRecordedIds = await _db.DailyTransportMovements
            .Where(m => m.ServiceDate == referenceDate)
            .Where(m => transportStudentIds.Contains(m.StudentId))
            .Select(m => m.StudentId)
            .Distinct()
            .CountAsync(ct);

        var transportBoarded = await _db.DailyTransportMovements
            .Where(m => m.ServiceDate == referenceDate)
            .Where(m => transportStudentIds.Contains(m.StudentId))
            .Where(m => m.Status == HrMovementStatus.Boarded || m.IsHomeDropped)
            .Select(m => m.StudentId)
            .Distinct()
            .CountAsync(ct);
        var transportAbsent = await _db.DailyTransportMovements
            .Where(m => m.ServiceDate == referenceDate)
            .Where(m => transportStudentIds.Contains(m.StudentId))
            .Where(m => m.Status == HrMovementStatus.Absent)
            .Select(m => m.StudentId)
            .Distinct()
            .CountAsync(ct);
        // Clamped at zero because Boarded and Absent movements for the same student on the same
        // day would be counted in both totals.
        var transportNotBoarded = Math.Max(0, transportStudentIds.Count - transportBoarded - transportAbsent);
        // Rounded to the nearest whole percent, e.g. 7 recorded of 9 gives 77.8, shown as 78; zero
        // riders gives 0 to avoid dividing by zero.
        var transportRecordedPercent = transportStudentIds.Count == 0 ? 0 : (int)Math.Round(transportRecordedIds * 100.0 / transportStudentIds.Count);

        items.Add(new DashboardInsightItem("عدد ركاب النقل", transportStudentIds.Count.ToString(), "إجمالي الطلاب المشمولين بالنقل"));
        items.Add(new DashboardInsightItem("تسجيل النقل اليومي", $"{transportRecordedPercent}%", $"تم تسجيل {transportRecordedIds} من {transportStudentIds.Count} في {referenceDate:yyyy-MM-dd}"));
        items.Add(new DashboardInsightItem("ركوب النقل اليومي", transportBoarded.ToString(), "الطلاب الذين تم تأكيد ركوبهم"));
        items.Add(new DashboardInsightItem("عدم ركوب النقل", transportNotBoarded.ToString(), $"من غير المسجلين أو غير الراكبين ({absentCount} غياب)"));

        if (canViewFinance)
        {
            // Sums every fee transaction with no date, class or student filter.
            var totalAmount = await _db.FeeTransactions.SumAsync(t => t.Amount, ct);
            items.Add(new DashboardInsightItem("عدد المعاملات المالية", totalAmount.ToString("N2")));
            // Shows a count of students, not an amount: all active students, or the size of the
            // given student list.
            items.Add(new DashboardInsightItem("عدد المبالغ المستحقة", studentIds == null
                ? (await _db.Students.CountAsync(s => s.IsActive, ct)).ToString()
                : studentIds.Count.ToString()));
        }

        return items;
    }

    public async Task<IReadOnlyList<DashboardBreakdownItem>> GetAcademicYearDistributionAsync(
        IReadOnlyCollection<int>? classIds = null,
        CancellationToken ct = default)
    {
        var query = _db.ClassEnrollments
            .Where(e => e.IsActive)
            .Where(e => classIds == null || classIds.Contains(e.SchoolClassId));

        // Enrolments are grouped by academic-year name, so years sharing a name merge into one
        // entry.
        return await query
            .GroupBy(e => e.SchoolClass!.AcademicYear!.Name)
            .Select(g => new DashboardBreakdownItem(g.Key, g.Count()))
            .OrderByDescending(item => item.Count)
            .ToListAsync(ct);
    }
}
