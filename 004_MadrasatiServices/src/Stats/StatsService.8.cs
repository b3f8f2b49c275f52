using System.Linq;
using Madrasati.Domain.Reports;
using Microsoft.EntityFrameworkCore;
using Madrasati.Data;
using Madrasati.Domain.Enums;

namespace Madrasati.Services.Stats;

public partial class StatsService : IStatsService
{
    private readonly IDbContextFactory<AppDbContext> _factory;

    public StatsService(IDbContextFactory<AppDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Each call opens its own short-lived context from the factory, so concurrent dashboard
    /// refreshes never share a DbContext.
    /// </summary>
    public async Task<DashboardStats> GetDashboardStatsAsync(int? branchId = null)
    {
        await using var ctx = await _factory.CreateDbContextAsync();

        var studentQuery = ctx.Students.AsNoTracking().AsQueryable();
        var groupQuery = ctx.Groups.AsNoTracking().AsQueryable();
        var subjectQuery = ctx.Subjects.AsNoTracking().AsQueryable();
        var teacherQuery = ctx.Teachers.AsNoTracking().AsQueryable();

        if (branchId.HasValue)
        {
            // A student's branch comes only through its group, so students without a group drop
            // out of branch-filtered counts.
            studentQuery = studentQuery.Where(s => s.Group!.BranchId == branchId.Value);
            groupQuery = groupQuery.Where(g => g.BranchId == branchId.Value);
            subjectQuery = subjectQuery.Where(s => s.BranchId == branchId.Value);
            // A teacher counts for a branch when at least one of their subjects belongs to it, and
            // is counted once even with several.
            teacherQuery = teacherQuery.Where(t => t.TeacherSubjects.Any(ts => ts.Subject!.BranchId == branchId.Value));
        }

        // These queries run one after another on the same context, since EF Core allows only one
        // active operation per context.
        var totalStudentsCount = await studentQuery.CountAsync();
        // Male plus female can be less than the total when other gender values exist.
        var maleStudentsCount = await studentQuery.CountAsync(s => s.Gender == Gender.Male);
        var femaleStudentsCount = await studentQuery.CountAsync(s => s.Gender == Gender.Female);
        var totalTeachersCount = await teacherQuery.CountAsync();
        var totalSubjectsCount = await subjectQuery.CountAsync();

        // Get subject distribution
        var topSubjects = await subjectQuery
            .OrderByDescending(s => s.TeacherSubjects.Count)
            .Take(5)
            .ToListAsync();

        var stats = new DashboardStats
        {
            TotalStudentsCount = totalStudentsCount,
            MaleStudentsCount = maleStudentsCount,
            FemaleStudentsCount = femaleStudentsCount,
            TotalTeachersCount = totalTeachersCount,
            TotalSubjectsCount = totalSubjectsCount,
            TotalGroupsCount = await groupQuery.CountAsync()
        };

        // Labels and values come from the same ordered list, so index i of each refers to the same
        // subject; fewer than five subjects gives shorter lists.
        stats.SubjectLabels = topSubjects.Select(s => s.NameAr).ToList();
        stats.SubjectValues = topSubjects.Select(s => s.TeacherSubjects.Count).ToList();

        return stats;
    }
}
