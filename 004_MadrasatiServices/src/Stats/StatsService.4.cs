using Madrasati.Domain.Enums;
using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Stats;

public partial class StatsService : IStatsService
{
    /// <summary>
    /// Feed since from: null studentIds or classIds means no limit; students and sessions filter by
    /// studentIds, absences by classIds.
    /// </summary>
    private async Task<IReadOnlyList<DashboardInsightItem>> LoadTodayActivityAsync(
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

        // Payments are skipped whenever the feed is limited to certain students, even for users
        // who may view finances.
        if (canViewFinance && studentIds == null)
        {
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

        var recentSessions = await _db.HifzSessions
            .Include(h => h.Student)
            .Where(h => h.SessionDate >= from && (studentIds == null || studentIds.Contains(h.StudentId)))
            .OrderByDescending(h => h.SessionDate)
            .ThenByDescending(h => h.CreatedAt)
            .Take(4)
            .ToListAsync();

        // Session dates are formatted as stored, without the local-time conversion applied to
        // student and payment times.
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

        // Forty raw absence rows are fetched before grouping, so counts per class and day reflect
        // only those newest rows, not every absence since from.
        var recentAttendance = await _db.AttendanceRecords
            .Include(a => a.SchoolClass)
            .Where(a => a.Date >= from && a.Status != AttendanceStatus.Present && (classIds == null || classIds.Contains(a.SchoolClassId)))
            .OrderByDescending(a => a.UpdatedAt ?? a.CreatedAt)
            .Take(40)
            .ToListAsync();

        // Absences collapse to one entry per class and calendar day, shown with their count and
        // stamped with the latest update or creation time in the group.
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

        // Each source adds at most four entries, so seven leaves room for several kinds at once;
        // entries without a timestamp fall back to DateTime.MinValue and sort last.
        return items.OrderByDescending(item => item.Timestamp ?? DateTime.MinValue).Take(7).ToList();
    }
}
