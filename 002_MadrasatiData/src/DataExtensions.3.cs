using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Data;

public static partial class DataExtensions
{
    public static async Task CleanupTestDataAsync(this AppDbContext db)
    {
        // Ids are loaded first so later filters can match on them. An empty list matches nothing,
        // so only the rows noted DEV_TEST are removed.
        var studentIds = await db.Students
            .Where(s => s.Notes.Contains("DEV_TEST"))
            .Select(s => s.Id)
            .ToListAsync();

        var teacherIds = await db.Teachers
            .Where(t => t.Notes.Contains("DEV_TEST"))
            .Select(t => t.Id)
            .ToListAsync();

        var classIds = await db.Classes
            .Where(c => c.Notes.Contains("DEV_TEST"))
            .Select(c => c.Id)
            .ToListAsync();

        // RemoveRange enumerates each query now and marks the rows tracked. The database stays
        // unchanged until SaveChangesAsync, so every query here still sees the original data.
        db.HifzSessionTajweedErrors
            .RemoveRange(db.HifzSessionTajweedErrors.Where(e => db.HifzSessions.Any(s => s.Id == e.HifzSessionId && s.Notes.Contains("DEV_TEST"))));
        db.MemorizationRecords
            .RemoveRange(db.MemorizationRecords.Where(r => r.Notes.Contains("DEV_TEST") || studentIds.Contains(r.StudentId)));
        db.HifzSessions.RemoveRange(db.HifzSessions.Where(s => s.Notes.Contains("DEV_TEST") || studentIds.Contains(s.StudentId)));
        db.AttendanceRecords.RemoveRange(db.AttendanceRecords.Where(a => a.Notes.Contains("DEV_TEST") || studentIds.Contains(a.StudentId) || classIds.Contains(a.SchoolClassId)));
        db.Payments.RemoveRange(db.Payments.Where(p => p.Notes.Contains("DEV_TEST") || studentIds.Contains(p.StudentId)));
        db.ClassEnrollments.RemoveRange(db.ClassEnrollments.Where(e => studentIds.Contains(e.StudentId) || classIds.Contains(e.SchoolClassId)));
        db.Classes.RemoveRange(db.Classes.Where(c => classIds.Contains(c.Id)));
        db.Students.RemoveRange(db.Students.Where(s => studentIds.Contains(s.Id)));

        // Classes and sessions that stay must drop their reference to a deleted teacher before the
        // teachers are removed in the same save.
        var orphanedClasses = await db.Classes.Where(c => c.TeacherId != null && teacherIds.Contains(c.TeacherId!.Value)).ToListAsync();
        foreach (var cls in orphanedClasses) cls.TeacherId = null;
        var orphanedSessions = await db.HifzSessions.Where(s => s.TeacherId != null && teacherIds.Contains(s.TeacherId!.Value)).ToListAsync();
        foreach (var sess in orphanedSessions) sess.TeacherId = null;

        // Teachers are removed after the detach steps, so one save clears the references and
        // deletes the rows.
        db.Teachers.RemoveRange(db.Teachers.Where(t => teacherIds.Contains(t.Id)));

        // Deactivate dev accounts so they can no longer log in
        string[] testUsers = ["principal", "admin", "reception", "viewer", "teacher1", "teacher2", "teacher3", "teacher4", "teacher5"];
        // Accounts are deactivated rather than deleted.
        var accounts = await db.Users.Where(u => testUsers.Contains(u.Username) && u.Username != "superadmin").ToListAsync();
        foreach (var u in accounts) u.IsActive = false;

        // One save commits every removal, detach and deactivation together.
        await db.SaveChangesAsync();
    }
}
