/*
 * Reads, changes and summarizes memorization records, limiting each query and change to the
 * current teacher's actively enrolled students when a teacher id is present. Reads go through
 * ApplyTeacherScope, which adds a class-enrollment filter. Writes first pass
 * CanAccessStudentAsync, then save and write an audit log entry. Users without a teacher id see
 * and change all records.
 */
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Domain.Quran;
using Madrasati.Data;
using Madrasati.Services.Security;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Madrasati.Services.Memorization;

public class MemorizationService : IMemorizationService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUserContext _user;
    public MemorizationService(AppDbContext db, ICurrentUserContext user)
    {
        _db = db;
        _user = user;
    }

    public async Task<IReadOnlyList<MemorizationRecord>> GetAllAsync(string? search = null, bool activeStudentsOnly = true)
    {
        var query = ApplyTeacherScope(_db.MemorizationRecords.AsQueryable().Include(m => m.Student));
        if (activeStudentsOnly)
        {
            query = query.Where(m => m.Student.IsActive);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // The term is also matched against the surah catalog and turned into surah numbers, so
            // a record matches by its SurahNumber even when none of its text columns contain the
            // term.
            var matchingSurahNumbers = SurahNameCatalog.FindMatchingNumbers(term);
            query = query.Where(m =>
                EF.Functions.Like(m.SurahName, $"%{term}%") ||
                matchingSurahNumbers.Contains(m.SurahNumber) ||
                EF.Functions.Like(m.Notes, $"%{term}%") ||
                EF.Functions.Like(m.Student.FirstName, $"%{term}%") ||
                EF.Functions.Like(m.Student.LastName, $"%{term}%"));
        }

        // Newest records come first; records on the same date are ordered by student last name,
        // then first name.
        return await query
            .OrderByDescending(m => m.MemorizedOn)
            .ThenBy(m => m.Student.LastName)
            .ThenBy(m => m.Student.FirstName)
            .ToListAsync();
    }

    public Task<MemorizationRecord?> GetByIdAsync(int id)
    {
        return ApplyTeacherScope(_db.MemorizationRecords.AsQueryable().Include(m => m.Student))
            .FirstOrDefaultAsync(m => m.Id == id);
    }

    public async Task<MemorizationRecord> AddAsync(MemorizationRecord record)
    {
        if (!await CanAccessStudentAsync(record.StudentId))
        {
            throw new UnauthorizedAccessException("Teacher cannot add records for this student.");
        }

        _db.MemorizationRecords.Add(record);
        await _db.SaveChangesAsync();
        // Auditing follows SaveChangesAsync so record.Id holds the key of the saved row.
        Audit("MemorizationRecordAdded", record.Id, record.StudentId);
        return record;
    }

    public async Task<bool> UpdateAsync(MemorizationRecord record)
    {
        if (!await CanAccessStudentAsync(record.StudentId))
        {
            return false;
        }

        var existing = await _db.MemorizationRecords.FirstOrDefaultAsync(m => m.Id == record.Id);
        if (existing is null)
        {
            return false;
        }

        // Both the incoming and the stored StudentId are checked, so a teacher can neither move a
        // record onto a student outside their classes nor edit one that already belongs to such a
        // student.
        if (!await CanAccessStudentAsync(existing.StudentId))
        {
            return false;
        }

        // SetValues copies the scalar values of the passed record onto the tracked entity, so EF
        // writes only the columns whose values differ.
        _db.Entry(existing).CurrentValues.SetValues(record);
        await _db.SaveChangesAsync();
        Audit("MemorizationRecordUpdated", record.Id, record.StudentId);
        return true;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        // The lookup is unscoped; the access check below returns false for a forbidden record, the
        // same as for a missing one.
        var record = await _db.MemorizationRecords.FindAsync(id);
        if (record is null)
        {
            return false;
        }

        if (!await CanAccessStudentAsync(record.StudentId))
        {
            return false;
        }

        _db.MemorizationRecords.Remove(record);
        await _db.SaveChangesAsync();
        Audit("MemorizationRecordDeleted", id, record.StudentId);
        return true;
    }

    public async Task<MemorizationSummary> GetSummaryAsync()
    {
        // One grouped query → count per status.
        var counts = await ApplyTeacherScope(_db.MemorizationRecords.AsQueryable())
            .GroupBy(m => m.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync();

        // A status with no records has no group and counts as 0, and Total sums every group:
        // groups New=3 and Mastered=2 give Total 5 and Learning 0.
        int Get(MemorizationStatus s) => counts.FirstOrDefault(c => c.Status == s)?.Count ?? 0;
        return new MemorizationSummary(
            Total: counts.Sum(c => c.Count),
            New: Get(MemorizationStatus.New),
            Learning: Get(MemorizationStatus.Learning),
            Memorized: Get(MemorizationStatus.Memorized),
            Reviewing: Get(MemorizationStatus.Reviewing),
            Mastered: Get(MemorizationStatus.Mastered),
            Forgotten: Get(MemorizationStatus.Forgotten));
    }

    private IQueryable<MemorizationRecord> ApplyTeacherScope(IQueryable<MemorizationRecord> query)
    {
        // A null TeacherId means no scoping, so the query is returned unchanged.
        if (_user.TeacherId is not int teacherId)
        {
            return query;
        }

        // The enrollment query is not run here; Contains below turns it into a subquery inside the
        // outer query.
        var studentIds = _db.ClassEnrollments
            .Where(e => e.IsActive && e.SchoolClass.TeacherId == teacherId)
            .Select(e => e.StudentId);

        return query.Where(m => studentIds.Contains(m.StudentId));
    }

    private Task<bool> CanAccessStudentAsync(int studentId)
    {
        if (_user.TeacherId is not int teacherId)
        {
            return Task.FromResult(true);
        }

        // An active enrollment of the student in any class taught by this teacher is enough.
        return _db.ClassEnrollments.AnyAsync(e =>
            e.IsActive &&
            e.StudentId == studentId &&
            e.SchoolClass.TeacherId == teacherId);
    }

    private void Audit(string action, int recordId, int studentId)
    {
        // Without a current user, the entry names the user "system" and the role "Unknown".
        Log.Information(
            "AUDIT {Action} User={User} Role={Role} RecordId={RecordId} StudentId={StudentId}",
            action,
            _user.User?.Username ?? "system",
            _user.User?.Role.ToString() ?? "Unknown",
            recordId,
            studentId);
    }
}
