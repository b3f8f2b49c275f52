using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.Data;

public static partial class DataExtensions
{
    /// <summary>
    /// Runs each main list query once while the splash screen is shown, so the
    /// first page the user opens doesn't pay for the first SQLite round-trip.
    /// The queries run one after another because an EF Core context allows
    /// only one query at a time.
    /// </summary>
    public static async Task WarmupCachesAsync(this IServiceProvider services, Action<string>? reportStatus = null)
    {
        // The scope owns the context and disposes it when the method returns, so no warm-up
        // entities or connection outlive the splash screen.
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // Warmup reads a lot of rows; keep them out of the change tracker.
        db.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        // Status keys are reported before each group of queries, so the splash text names the
        // stage that is running, not the one that just finished.
        await ReportAsync(reportStatus, "Splash_WarmupPeople");
        // Results are discarded; only running the query matters. Projecting to the same columns
        // the list pages read lets EF Core cache those query shapes.
        await db.Students
            .AsNoTracking()
            .OrderBy(s => s.LastName).ThenBy(s => s.FirstName)
            .Select(s => new
            {
                s.Id,
                s.FirstName,
                s.LastName,
                s.DateOfBirth,
                s.Gender,
                s.ParentName,
                s.ParentPhone,
                s.EnrollmentDate,
                s.IsActive,
            })
            .ToListAsync();

        await db.Teachers
            .AsNoTracking()
            .OrderBy(t => t.LastName).ThenBy(t => t.FirstName)
            .Select(t => new
            {
                t.Id,
                t.FirstName,
                t.LastName,
                t.Phone,
                t.Email,
                t.Specialization,
                t.IsActive,
            })
            .ToListAsync();

        await ReportAsync(reportStatus, "Splash_WarmupClasses");
        // Include cannot apply to an anonymous projection, so this query loads full class entities
        // with their teacher.
        await db.Classes
            .AsNoTracking()
            .Include(c => c.Teacher)
            .OrderBy(c => c.Name)
            .ToListAsync();

        // An exception from any query stops the remaining stages, and the ready status is never
        // reported.
        await db.ClassEnrollments
            .AsNoTracking()
            .Select(e => new { e.Id, e.StudentId, e.SchoolClassId, e.IsActive })
            .ToListAsync();

        await ReportAsync(reportStatus, "Splash_WarmupActivity");
        await db.AttendanceRecords
            .AsNoTracking()
            .OrderByDescending(a => a.Date)
            .Select(a => new { a.Id, a.StudentId, a.SchoolClassId, a.Date, a.Status })
            .ToListAsync();

        await db.MemorizationRecords
            .AsNoTracking()
            .OrderByDescending(m => m.MemorizedOn)
            .Select(m => new
            {
                m.Id,
                m.StudentId,
                m.SurahNumber,
                m.SurahName,
                m.FromAyah,
                m.ToAyah,
                m.Status,
                m.MemorizedOn,
                m.ReviewedOn,
            })
            .ToListAsync();

        await db.HifzSessions
            .AsNoTracking()
            .OrderByDescending(s => s.SessionDate)
            .Select(s => new
            {
                s.Id,
                s.StudentId,
                s.TeacherId,
                s.SurahNumber,
                s.SurahName,
                s.FromAyah,
                s.ToAyah,
                s.QiraAh,
                s.Grade,
                s.SessionDate,
            })
            .ToListAsync();

        await ReportAsync(reportStatus, "Splash_WarmupFinance");
        await db.Payments
            .AsNoTracking()
            .OrderByDescending(p => p.PaidAt)
            .Select(p => new
            {
                p.Id,
                p.StudentId,
                p.Amount,
                p.Currency,
                p.PaidAt,
                p.Method,
                p.Purpose,
                p.SubscriptionMonth,
                p.SubscriptionYear,
            })
            .ToListAsync();

        // Reached only after every query has completed; an empty table just returns an empty list
        // and does not stop the warm-up.
        await ReportAsync(reportStatus, "Splash_WarmupReady");
    }
}
