/*
 * Serves student records with per-user scoping and gated writes. Every read starts from
 * ApplyTeacherScope, so a user with a TeacherId sees only students who have an active enrollment
 * in one of that teacher's classes. BuildStudentQuery then adds the active filter and a substring
 * search. Each write must pass CanManageStudents (administrator or receptionist) and then
 * EnsureWriteAccess, which throws while the license is read-only. Each successful save writes an
 * audit log line. The WithClasses methods load students first, then fetch their enrollments in a
 * single second query and attach the classes sorted by name.
 */
using Madrasati.Data;
using Madrasati.Domain.Licensing;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Madrasati.Services.Security;
using Serilog;

namespace Madrasati.Services.Students;

public class StudentService : IStudentService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUserContext _user;
    private readonly ILicenseAccessState _licenseAccessState;

    public StudentService(AppDbContext db, ICurrentUserContext user, ILicenseAccessState licenseAccessState)
    {
        _db = db;
        _user = user;
        _licenseAccessState = licenseAccessState;
    }

    public async Task<IReadOnlyList<Student>> GetAllAsync(string? search = null, bool activeOnly = true)
    {
        return await BuildStudentQuery(search, activeOnly)
            .OrderBy(x => x.LastName)
            .ThenBy(x => x.FirstName)
            .ToListAsync();
    }

    public async Task<PagedResult<Student>> GetPageAsync(string? search = null, bool activeOnly = true,
        int pageNumber = 1, int pageSize = 100)
    {
        // Out-of-range paging is corrected, not rejected: page 0 becomes 1, and size 5 becomes 20
        // or 1000 becomes 500. Page 3 with size 100 skips 200 rows.
        pageNumber = Math.Max(1, pageNumber);
        pageSize = Math.Clamp(pageSize, 20, 500);

        var q = BuildStudentQuery(search, activeOnly).AsNoTracking();
        // The count runs on the filtered query before paging, so total is every match rather than
        // the page length.
        var total = await q.CountAsync();
        var items = await q.OrderBy(x => x.LastName).ThenBy(x => x.FirstName)
            .Skip((pageNumber - 1) * pageSize).Take(pageSize)
            .ToListAsync();
        return new PagedResult<Student>(items, total, pageNumber, pageSize);
    }

    /// <summary>
    /// Teacher scope applies but the active filter does not, so an inactive student can be returned
    /// while an out-of-scope one yields null.
    /// </summary>
    public Task<Student?> GetByIdAsync(int id)
        => ApplyTeacherScope(_db.Students.AsQueryable()).FirstOrDefaultAsync(s => s.Id == id);

    public async Task<Student> AddAsync(Student student)
    {
        // AddAsync throws where the other writes return false. The role check runs first, so an
        // unauthorized caller gets UnauthorizedAccessException even in read-only mode.
        if (!CanManageStudents())
            throw new UnauthorizedAccessException("Only administrators and receptionists can add students.");
        EnsureWriteAccess();
        _db.Students.Add(student);
        await _db.SaveChangesAsync();
        // Audit runs after the save so it logs the Id the student holds once saved.
        Audit("StudentAdded", student.Id);
        return student;
    }

    public async Task<bool> UpdateAsync(Student student)
    {
        if (!CanManageStudents())
            return false;
        EnsureWriteAccess();
        // The stored row is loaded tracked and SetValues copies the incoming student's property
        // values onto it. A missing id returns false without saving.
        var current = await _db.Students.FirstOrDefaultAsync(s => s.Id == student.Id);
        if (current is null) return false;
        _db.Entry(current).CurrentValues.SetValues(student);
        await _db.SaveChangesAsync();
        Audit("StudentUpdated", student.Id);
        return true;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        if (!CanManageStudents())
            return false;
        EnsureWriteAccess();
        // FindAsync can return an entity already tracked by this context without querying.
        var student = await _db.Students.FindAsync(id);
        if (student is null) return false;
        _db.Students.Remove(student);
        await _db.SaveChangesAsync();
        Audit("StudentDeleted", id);
        return true;
    }

    public async Task<bool> SetActiveAsync(int id, bool active)
    {
        if (!CanManageStudents())
            return false;
        EnsureWriteAccess();
        var s = await _db.Students.FindAsync(id);
        if (s is null) return false;
        s.IsActive = active;
        await _db.SaveChangesAsync();
        Audit(active ? "StudentActivated" : "StudentDeactivated", id);
        return true;
    }

    public async Task<IReadOnlyList<StudentWithClasses>> GetAllWithClassesAsync(string? search = null,
        bool activeOnly = true)
    {
        // Reusing GetAllAsync keeps the scope, filters and last/first-name order identical to the
        // plain list.
        var students = await GetAllAsync(search, activeOnly);
        if (students.Count == 0)
            return Array.Empty<StudentWithClasses>();

        var ids = students.Select(s => s.Id).ToList();
        // The enrollment and its class must both be active. The query is not narrowed to the
        // current teacher, unlike GetEnrolledClassesAsync.
        var enrollments = await _db.ClassEnrollments
            .Where(e => ids.Contains(e.StudentId) && e.IsActive && e.SchoolClass.IsActive)
            .Include(e => e.SchoolClass)
                .ThenInclude(c => c.Teacher)
            .ToListAsync();

        var grouped = enrollments
            .GroupBy(e => e.StudentId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<SchoolClass>)g
                .Select(x => x.SchoolClass)
                .OrderBy(c => c.Name)
                .ToList());

        // Students with no qualifying enrollment get an empty class list rather than being
        // dropped.
        return students
            .Select(s => new StudentWithClasses(
                s,
                grouped.TryGetValue(s.Id, out var list) ? list : Array.Empty<SchoolClass>()))
            .ToList();
    }

    public async Task<PagedResult<StudentWithClasses>> GetPageWithClassesAsync(string? search = null,
        bool activeOnly = true, int pageNumber = 1, int pageSize = 60)
    {
        pageNumber = Math.Max(1, pageNumber);
        // This page size range is 20 to 200, with a default of 60, smaller than GetPageAsync's.
        pageSize = Math.Clamp(pageSize, 20, 200);

        var q = BuildStudentQuery(search, activeOnly).AsNoTracking();
        var total = await q.CountAsync();
        var students = await q
            .OrderBy(x => x.LastName).ThenBy(x => x.FirstName)
            .Skip((pageNumber - 1) * pageSize).Take(pageSize)
            .ToListAsync();

        // A page past the end still reports the full total, so callers can tell an empty page from
        // an empty result.
        if (students.Count == 0)
            return new PagedResult<StudentWithClasses>(Array.Empty<StudentWithClasses>(), total, pageNumber, pageSize);

        var ids = students.Select(s => s.Id).ToList();
        var enrollments = await _db.ClassEnrollments.AsNoTracking()
            .Where(e => ids.Contains(e.StudentId) && e.IsActive && e.SchoolClass.IsActive)
            .Include(e => e.SchoolClass).ThenInclude(c => c.Teacher)
            .ToListAsync();

        var grouped = enrollments.GroupBy(e => e.StudentId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<SchoolClass>)g.Select(x => x.SchoolClass)
                .OrderBy(c => c.Name).ToList());

        var items = students.Select(s => new StudentWithClasses(s,
            grouped.TryGetValue(s.Id, out var list) ? list : Array.Empty<SchoolClass>())).ToList();

        return new PagedResult<StudentWithClasses>(items, total, pageNumber, pageSize);
    }

    public async Task<IReadOnlyList<SchoolClass>> GetEnrolledClassesAsync(int studentId)
    {
        return await _db.ClassEnrollments
            .Where(e => e.StudentId == studentId && e.IsActive)
            .Where(e => _user.TeacherId == null || e.SchoolClass.TeacherId == _user.TeacherId)
            .Include(e => e.SchoolClass)
                .ThenInclude(c => c.Teacher)
            .Select(e => e.SchoolClass)
            .Where(c => c.IsActive)
            .OrderBy(c => c.Name)
            .ToListAsync();
    }

    private IQueryable<Student> ApplyTeacherScope(IQueryable<Student> query)
    {
        // The property pattern both tests for a value and captures it as teacherId.
        if (_user.TeacherId is not { } teacherId)
            return query;
        // This query is not executed here. It is composed into the student query as a subquery, so
        // scoping costs one round trip.
        var studentIds = _db.ClassEnrollments
            .Where(e => e.IsActive && e.SchoolClass.TeacherId == teacherId)
            .Select(e => e.StudentId);
        return query.Where(s => studentIds.Contains(s.Id));
    }

    private IQueryable<Student> BuildStudentQuery(string? search, bool activeOnly)
    {
        var q = ApplyTeacherScope(_db.Students.AsQueryable());
        if (activeOnly)
            q = q.Where(s => s.IsActive);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The input is trimmed before wrapping, so " ali " matches as "%ali%". Any % or _ the
            // user types acts as a LIKE wildcard.
            var s = search.Trim();
            q = q.Where(x =>
                EF.Functions.Like(x.FirstName, $"%{s}%") ||
                EF.Functions.Like(x.LastName, $"%{s}%") ||
                EF.Functions.Like(x.ParentName, $"%{s}%") ||
                EF.Functions.Like(x.ParentPhone, $"%{s}%"));
        }

        return q;
    }

    /// <summary>
    /// With no user loaded, Role is null, so only IsAdmin can grant access.
    /// </summary>
    private bool CanManageStudents() => _user.IsAdmin || _user.User?.Role == UserRole.Receptionist;

    private void EnsureWriteAccess()
    {
        if (!_licenseAccessState.IsReadOnly)
            return;
        // A blank Reason falls back to the fixed expiry message.
        throw new LicenseReadOnlyException(
            string.IsNullOrWhiteSpace(_licenseAccessState.Reason)
                ? "License has expired. Read-only mode is enabled."
                : _licenseAccessState.Reason);
    }

    /// <summary>
    /// Calls without a user are logged as "system" with role "Unknown".
    /// </summary>
    private void Audit(string action, int studentId)
        => Log.Information("AUDIT {Action} User={User} Role={Role} StudentId={StudentId}",
            action, _user.User?.Username ?? "system", _user.User?.Role.ToString() ?? "Unknown", studentId);
}
