using System.Linq.Expressions;
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Stats;
public partial class StatsService : IStatsService
{
    /// <summary>
    /// Returns at most seven dashboard alerts. The range includes from and excludes to. A null
    /// classIds or studentIds means no filter on that dimension.
    /// </summary>
    public async Task<IReadOnlyList<DashboardInsightItem>> GetAdvancedInsightItemsAsync(
        DateTime from,
        DateTime to,
        IReadOnlyCollection<int>? classIds,
        IReadOnlyCollection<int>? studentIds,
        bool canViewFinance)
    {
        var insights = new List<DashboardInsightItem>();

        // Present and Excused never count as absences. Ties on count go to the student absent most
        // recently. At most four rows come back.
        var repeatedAbsenceRows = await _db.AttendanceRecords
            .Where(a => a.Date >= from && a.Date < to &&
                       (int)a.Status != (int)AttendanceStatus.Present &&
                       (int)a.Status != (int)AttendanceStatus.Excused &&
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

        // LastDate is sent both as text and as a date. The count is sent as a string.
        insights.AddRange(repeatedAbsenceRows.Select(row => new DashboardInsightItem(
            "RepeatedAbsence",
            FormatName(row.FirstName, row.LastName),
            row.LastDate.ToString("yyyy-MM-dd"),
            row.Count.ToString(),
            row.LastDate
        )));

        // Takes the first three active students by last name, then first name, whose ParentPhone
        // equals the empty string.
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

        // This runs only when studentIds is null, so a caller limited to a student list never gets
        // payment alerts, even with finance rights.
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

        // Up to 4 + 3 + 3 = 10 items can be built. Cutting to 7 keeps the list order, so payment
        // alerts are dropped first.
        return insights
            .Take(7)
            .ToList();
    }
}
