/*
 * Reads, filters, summarizes and writes hifz session records and their tajweed errors through EF
 * Core. When the current user has a TeacherId, session and error reads are limited to students
 * with an active enrollment in one of that teacher's classes, and each add, update or delete
 * checks that same enrollment rule first. Users without a TeacherId see and change everything.
 * Successful writes are saved first and then written to the audit log, so the logged session id is
 * the stored key.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Domain.Quran;
using Madrasati.Services.Security;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Madrasati.Services.Hifz;

public class HifzSessionService : IHifzSessionService
{
    private readonly AppDbContext _db;
    /// <summary>
    /// The TeacherId on this context decides whether the scoping rules below apply at all.
    /// </summary>
    private readonly ICurrentUserContext _user;

    public HifzSessionService(AppDbContext db, ICurrentUserContext user)
    {
        _db = db;
        _user = user;
    }

    /// <summary>
    /// Loads the related student, teacher and error types, optionally drops inactive students,
    /// applies the search, and returns at most 200 sessions, newest first.
    /// </summary>
    public async Task<IReadOnlyList<HifzSession>> GetRecentAsync(string? search = null, bool activeStudentsOnly = true)
    {
        var query = ApplyTeacherScope(_db.HifzSessions
                .Include(s => s.Student)
                .Include(s => s.Teacher)
                .Include(s => s.TajweedErrors)
                    .ThenInclude(e => e.TajweedErrorType)
                .AsQueryable());

        if (activeStudentsOnly)
            query = query.Where(s => s.Student.IsActive);

        // Surah name is a fixed catalog, so we drive the filter by name OR by
        // the matching surah numbers from the shared catalog lookup.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            // The surah numbers are worked out in memory, and Contains on that local collection
            // becomes an IN clause. A search can therefore match a session by catalog number even
            // when its stored SurahName text differs.
            var matchingSurahNumbers = SurahNameCatalog.FindMatchingNumbers(s);
            // Teacher is checked for null because a session may have no teacher. A search such as
            // "Ali" matches any session whose notes, surah name, or student or teacher first or
            // last name contain it.
            query = query.Where(x =>
                EF.Functions.Like(x.SurahName, $"%{s}%") ||
                matchingSurahNumbers.Contains(x.SurahNumber) ||
                EF.Functions.Like(x.Notes, $"%{s}%") ||
                EF.Functions.Like(x.Student.FirstName, $"%{s}%") ||
                EF.Functions.Like(x.Student.LastName, $"%{s}%") ||
                (x.Teacher != null &&
                 (EF.Functions.Like(x.Teacher.FirstName, $"%{s}%") ||
                  EF.Functions.Like(x.Teacher.LastName, $"%{s}%"))));
        }

        // Most-recent first, capped at 200 rows.
        return await query.OrderByDescending(s => s.SessionDate)
                          .ThenByDescending(s => s.Id)
                          .Take(200)
                          .ToListAsync();
    }

    public async Task<IReadOnlyList<TajweedErrorType>> GetErrorTypesAsync() =>
        await _db.TajweedErrorTypes.Where(t => t.IsActive)
                                   .OrderBy(t => t.Id)
                                   .ToListAsync();

    // Which tajweed mistakes occur most often (scoped to the teacher's students)
    public async Task<IReadOnlyList<TajweedErrorStat>> GetTajweedErrorStatsAsync()
    {
        var errors = _db.HifzSessionTajweedErrors.AsQueryable();
        // This repeats the ApplyTeacherScope rule, but on error rows, by following each error's
        // session to its StudentId.
        if (_user.TeacherId is { } teacherId)
        {
            var studentIds = _db.ClassEnrollments
                .Where(e => e.IsActive && e.SchoolClass.TeacherId == teacherId)
                .Select(e => e.StudentId);
            errors = errors.Where(e => studentIds.Contains(e.HifzSession.StudentId));
        }

        // The three names are part of the group key so they can be projected with the count. Ties
        // on count are ordered by type id, so the order is stable.
        var grouped = await errors.Where(e => e.TajweedErrorType != null)
                                  .GroupBy(e => new
                                  {
                                      e.TajweedErrorTypeId,
                                      e.TajweedErrorType!.NameArabic,
                                      e.TajweedErrorType.NameEnglish,
                                      e.TajweedErrorType.NameFrench
                                  })
                                  .Select(g => new
                                  {
                                      g.Key.TajweedErrorTypeId,
                                      g.Key.NameArabic,
                                      g.Key.NameEnglish,
                                      g.Key.NameFrench,
                                      Count = g.Count()
                                  })
                                  .OrderByDescending(x => x.Count).ThenBy(x => x.TajweedErrorTypeId)
                                  .ToListAsync();

        var total = grouped.Sum(x => x.Count);
        // Returning early when there are no rows avoids dividing by zero. With counts 6 and 2, the
        // total is 8 and the shares are 0.75 and 0.25.
        if (total == 0) return Array.Empty<TajweedErrorStat>();

        return grouped.Select(x => new TajweedErrorStat(
                x.TajweedErrorTypeId, x.NameArabic, x.NameEnglish, x.NameFrench,
                x.Count, (double)x.Count / total))
            .ToList();
    }

    /// <summary>
    /// Returns null both when the id does not exist and when the session belongs to a student
    /// outside the teacher's scope.
    /// </summary>
    public Task<HifzSession?> GetByIdAsync(int id) =>
        ApplyTeacherScope(_db.HifzSessions
            .Include(s => s.Student)
            .Include(s => s.Teacher)
            .Include(s => s.TajweedErrors)
                .ThenInclude(e => e.TajweedErrorType))
            .FirstOrDefaultAsync(s => s.Id == id);

    public async Task<HifzSession> AddAsync(HifzSession session)
    {
        // Adding throws on a denied student, while Update and Delete return false instead.
        if (!await CanAccessStudentAsync(session.StudentId))
            throw new UnauthorizedAccessException("Teacher cannot add sessions for this student.");

        // A teacher is always recorded as the session's teacher, whatever TeacherId was supplied.
        // Other users keep the supplied value.
        if (_user.TeacherId is { } tid) session.TeacherId = tid;

        // تعيين العلاقة بشكل صحيح لو جات من UI كـ IDs فقط
        foreach (var error in session.TajweedErrors)
        {
            error.HifzSession = session;
        }

        _db.HifzSessions.Add(session);
        await _db.SaveChangesAsync();
        // Auditing runs after the save so session.Id holds the generated key.
        Audit("HifzSessionAdded", session.Id, session.StudentId);
        return session;
    }

    public async Task<bool> UpdateAsync(HifzSession session)
    {
        var existing = await _db.HifzSessions.FirstOrDefaultAsync(s => s.Id == session.Id);
        if (existing is null) return false;
        // Both the stored student and the incoming student are checked, so a session cannot be
        // moved into or out of the teacher's scope.
        if (!await CanAccessStudentAsync(existing.StudentId) || !await CanAccessStudentAsync(session.StudentId)) return false;

        if (_user.TeacherId is { } tid) session.TeacherId = tid;

        // SetValues copies only scalar values onto the tracked row. The TajweedErrors collection
        // is not copied, which is why it is rebuilt below.
        _db.Entry(existing).CurrentValues.SetValues(session);

        // استبدال أخطاء التجويد بطريقة صحيحة
        var oldErrors = await _db.HifzSessionTajweedErrors
            .Where(e => e.HifzSessionId == session.Id)
            .ToListAsync();

        _db.HifzSessionTajweedErrors.RemoveRange(oldErrors);

        foreach (var error in session.TajweedErrors)
        {
            // Each new row carries only the session id and the error type id. The removals and
            // inserts are committed together by the single save below.
            _db.HifzSessionTajweedErrors.Add(new HifzSessionTajweedError
            {
                HifzSessionId = session.Id,
                TajweedErrorTypeId = error.TajweedErrorTypeId
            });
        }

        await _db.SaveChangesAsync();
        Audit("HifzSessionUpdated", session.Id, session.StudentId);
        return true;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        // Unlike GetByIdAsync, the lookup is not scoped, so access is checked separately on the
        // next line.
        var session = await _db.HifzSessions.FindAsync(id);
        if (session is null) return false;
        if (!await CanAccessStudentAsync(session.StudentId)) return false;

        _db.HifzSessions.Remove(session);
        await _db.SaveChangesAsync();
        Audit("HifzSessionDeleted", id, session.StudentId);
        return true;
    }

    public async Task<HifzSessionSummary> GetSummaryAsync()
    {
        var scoped = ApplyTeacherScope(_db.HifzSessions.AsQueryable());

        var counts = await scoped
            .GroupBy(s => s.Grade)
            .Select(g => new { Grade = g.Key, Count = g.Count() })
            .ToListAsync();

        // A grade with no sessions has no group, so it counts as 0.
        int Count(HifzSessionGrade grade) => counts.FirstOrDefault(c => c.Grade == grade)?.Count ?? 0;

        return new HifzSessionSummary(
            counts.Sum(c => c.Count),
            Count(HifzSessionGrade.Excellent),
            Count(HifzSessionGrade.Good),
            Count(HifzSessionGrade.NeedsWork));
    }

    private IQueryable<HifzSession> ApplyTeacherScope(IQueryable<HifzSession> query)
    {
        // Without a TeacherId the query is returned unfiltered.
        if (_user.TeacherId is not { } teacherId) return query;

        // The student-id subquery stays an IQueryable, so it is folded into the caller's SQL
        // rather than loaded separately.
        var studentIds = _db.ClassEnrollments
            .Where(e => e.IsActive && e.SchoolClass.TeacherId == teacherId)
            .Select(e => e.StudentId);

        return query.Where(s => studentIds.Contains(s.StudentId));
    }

    private Task<bool> CanAccessStudentAsync(int studentId)
    {
        // Non-teacher users may access every student.
        if (_user.TeacherId is not { } teacherId) return Task.FromResult(true);
        return _db.ClassEnrollments.AnyAsync(e =>
            e.IsActive && e.StudentId == studentId && e.SchoolClass.TeacherId == teacherId);
    }

    /// <summary>
    /// Falls back to "system" and "Unknown" when no user is signed in.
    /// </summary>
    private void Audit(string action, int sessionId, int studentId) =>
        Log.Information("AUDIT {Action} User={User} Role={Role} SessionId={SessionId} StudentId={StudentId}",
            action, _user.User?.Username ?? "system", _user.User?.Role.ToString() ?? "Unknown", sessionId, studentId);
}
