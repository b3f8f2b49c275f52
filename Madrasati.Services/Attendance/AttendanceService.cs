/*
 * Reads, saves and summarizes one class's attendance for one calendar day, and counts students
 * marked present today. Every method keyed by a class first calls CanAccessClassAsync, so a
 * teacher only reaches their own classes while a user without a TeacherId reaches all of them.
 * Dates are cut to their Date part so any time of day maps to the same records. SaveAsync takes
 * the entry list that GetForClassDateAsync produces, writes only what differs from the stored
 * rows, and writes an audit log line when something changed.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Services.Security;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Madrasati.Services.Attendance;

public class AttendanceService : IAttendanceService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUserContext _user;

    public AttendanceService(AppDbContext db, ICurrentUserContext user)
    {
        _db = db;
        _user = user;
    }

    public async Task<IReadOnlyList<AttendanceEntry>> GetForClassDateAsync(int classId, DateTime date)
    {
        // When access is denied the caller gets an empty list, not an error.
        if (!await CanAccessClassAsync(classId)) return Array.Empty<AttendanceEntry>();

        var day = date.Date;
        var enrolledStudents = await _db.ClassEnrollments
            .Where(e => e.SchoolClassId == classId && e.IsActive && e.Student.IsActive)
            .Select(e => e.Student)
            .OrderBy(s => s.LastName).ThenBy(s => s.FirstName)
            .ToListAsync();

        var existing = await _db.AttendanceRecords
            .Where(a => a.SchoolClassId == classId && a.Date == day)
            .ToDictionaryAsync(a => a.StudentId);

        // Builds one entry per active enrolled student, sorted by last then first name; a student
        // with no stored record gets the enum's default status and empty notes.
        return enrolledStudents.Select(s =>
        {
            existing.TryGetValue(s.Id, out var a);
            return new AttendanceEntry(s, a?.Status ?? default(AttendanceStatus), a?.Notes ?? string.Empty);
        }).ToList();
    }

    public async Task<int> SaveAsync(int classId, DateTime date, IReadOnlyList<AttendanceEntry> entries)
    {
        if (!await CanAccessClassAsync(classId)) return 0;

        var day = date.Date;
        var existingList = await _db.AttendanceRecords
            .Where(a => a.SchoolClassId == classId && a.Date == day)
            .ToListAsync();
        // This assumes at most one record per student for a class and day, because a duplicate
        // StudentId makes ToDictionary throw.
        var existing = existingList.ToDictionary(e => e.StudentId);

        var changed = 0;
        foreach (var entry in entries)
        {
            if (existing.TryGetValue(entry.Student.Id, out var current))
            {
                // Null notes compare as empty, so an entry that round-trips from
                // GetForClassDateAsync unchanged is skipped and does not count.
                if (current.Status == entry.Status && current.Notes == (entry.Notes ?? string.Empty)) continue;
                current.Status = entry.Status;
                current.Notes = entry.Notes ?? string.Empty;
            }
            else
            {
                // Skip creating a record for a student left at the default status with no notes
                // (no point storing the row).
                if (entry.Status == default(AttendanceStatus) && string.IsNullOrEmpty(entry.Notes))
                    continue;

                _db.AttendanceRecords.Add(new AttendanceRecord
                {
                    SchoolClassId = classId,
                    StudentId = entry.Student.Id,
                    Date = day,
                    Status = entry.Status,
                    Notes = entry.Notes ?? string.Empty
                });
            }
            // Counts both updated and newly added records. A return of 0 means either that nothing
            // changed or that access was denied.
            changed++;
        }

        // When nothing changed, the database save and the audit line are skipped.
        if (changed > 0)
        {
            await _db.SaveChangesAsync();
            Log.Information("AUDIT AttendanceSaved User={User} Role={Role} ClassId={ClassId} Date={Date} Changed={Changed}",
                _user.User?.Username ?? "system", _user.User?.Role.ToString() ?? "Unknown", classId, day, changed);
        }
        return changed;
    }

    public async Task<AttendanceSummary> GetSummaryAsync(int classId, DateTime date)
    {
        if (!await CanAccessClassAsync(classId)) return new AttendanceSummary(0, 0, 0, 0, 0, 0);
        var day = date.Date;
        var enrolled = await _db.ClassEnrollments.CountAsync(e => e.SchoolClassId == classId && e.IsActive && e.Student.IsActive);

        var counts = await _db.AttendanceRecords
            .Where(a => a.SchoolClassId == classId && a.Date == day)
            .GroupBy(a => a.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync();

        // A status with no group in the query result counts as 0.
        int Get(AttendanceStatus s) => counts.FirstOrDefault(c => c.Status == s)?.Count ?? 0;
        var present = Get(AttendanceStatus.Present);
        var absent = Get(AttendanceStatus.Absent);
        var late = Get(AttendanceStatus.Late);
        var excused = Get(AttendanceStatus.Excused);
        var recorded = present + absent + late + excused;

        // Stored records are not filtered by active enrollment, so recorded can exceed enrolled,
        // and Max stops the unrecorded count from going below 0. For example, 30 enrolled and 25
        // recorded gives 5 unrecorded.
        return new AttendanceSummary(present, absent, late, excused, Math.Max(0, enrolled - recorded), enrolled);
    }

    public async Task<int> GetPresentTodayCountAsync()
    {
        var today = DateTime.Today;
        // Late counts as present here. A teacher only counts records from their own classes, and a
        // null TeacherId counts records from all classes.
        return await _db.AttendanceRecords
            .Where(a => _user.TeacherId == null || a.SchoolClass.TeacherId == _user.TeacherId)
            .CountAsync(a => a.Date == today && (a.Status == AttendanceStatus.Present || a.Status == AttendanceStatus.Late));
    }

    private Task<bool> CanAccessClassAsync(int classId)
    {
        // A user with no TeacherId passes for any classId, even one that does not exist.
        if (_user.TeacherId is not { } teacherId) return Task.FromResult(true); // Admin sees all
        return _db.Classes.AnyAsync(c => c.Id == classId && c.TeacherId == teacherId);
    }
}
