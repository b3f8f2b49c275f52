using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Stats;

public partial class StatsService : IStatsService
{
    private async Task<IReadOnlyList<DashboardInsightItem>> BuildInsightsAsync(IReadOnlyCollection<int>? classIds, DateTime today, DateTime tomorrow, IReadOnlyCollection<int>? studentIds, bool canViewFinance)
    {
        List<DashboardInsightItem> insights = new List<DashboardInsightItem>();
        // Null classIds means every active class; otherwise only the listed ones. Marked counts
        // today's records in [today, tomorrow) that are not None, so a None (not marked) record still
        // counts as unrecorded.
        var list = await _db.Classes.Where((SchoolClass c) => c.IsActive && (classIds == null || classIds.Contains(c.Id))).Select((SchoolClass c) => new
        {
            Id = c.Id,
            Name = c.Name,
            TeacherFirstName = (c.Teacher == null) ? string.Empty : c.Teacher.FirstName,
            TeacherLastName = (c.Teacher == null) ? string.Empty : c.Teacher.LastName,
            Expected = c.Enrollments.Count((ClassEnrollment e) => e.IsActive && e.Student.IsActive),
            Marked = _db.AttendanceRecords.Count((AttendanceRecord a) => a.SchoolClassId == c.Id && a.Date >= today && a.Date < tomorrow && a.Status != AttendanceStatus.None)
        }).ToListAsync();
        // Largest shortfall first, ties by class name; e.g. 30 expected and 22 marked gives 8
        // missing.
        foreach (var item in list.Where(row => row.Expected > row.Marked)
            .OrderByDescending(row => row.Expected - row.Marked)
            .ThenBy(row => row.Name)
            .Take(4))
        {
            insights.Add(new DashboardInsightItem("MissingAttendance", item.Name, StatsService.FormatName(item.TeacherFirstName, item.TeacherLastName), (item.Expected - item.Marked).ToString(), today));
        }
        // Unassigned students are listed only when the view is not limited to specific students.
        if (studentIds == null)
        {
            insights.AddRange(from student in await _db.Students.Where((Student s) => s.IsActive && !_db.ClassEnrollments.Any((ClassEnrollment e) => e.StudentId == s.Id && e.IsActive)).OrderBy((Student s) => s.LastName).ThenBy((Student s) => s.FirstName).Take(3)
                    .Select((Student s) => new
                    {
                        s.FirstName,
                        s.LastName,
                        s.ParentPhone
                    })
                    .ToListAsync()
                select new DashboardInsightItem("UnassignedStudent", StatsService.FormatName(student.FirstName, student.LastName), student.ParentPhone, "!"));
        }
        // The cap applies after both lists: at most 4 attendance items plus 3 unassigned students,
        // so with 4 attendance alerts the limit of 5 keeps only one student, while 6 keeps two.
        return insights.Take(canViewFinance ? 6 : 5).ToList();
    }
}
