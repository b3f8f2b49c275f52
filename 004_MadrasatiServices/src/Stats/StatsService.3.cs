using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Stats;

public partial class StatsService : IStatsService
{
    // ─────────────────────────────────────────────────────────────────────
    //  Breakdown
    // ─────────────────────────────────────────────────────────────────────
    public async Task<IReadOnlyList<DashboardBreakdownItem>> GetStudentsByGenderAsync(
        IReadOnlyCollection<int>? studentIds = null)
    {
        // Only active students are counted; a null studentIds counts all of them, while an empty
        // collection matches nobody and yields an empty list. Genders with no students produce no
        // row.
        var rows = await _db.Students
            .Where(s => s.IsActive && (studentIds == null || studentIds.Contains(s.Id)))
            .GroupBy(s => s.Gender)
            .Select(g => new { Gender = g.Key, Count = g.Count() })
            .ToListAsync();

        // Sorting runs in memory after the query, ordering by the enum value rather than its
        // label.
        return rows
            .OrderBy(row => row.Gender)
            .Select(row => new DashboardBreakdownItem(row.Gender.ToString(), row.Count))
            .ToList();
    }
}
