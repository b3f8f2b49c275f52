/*
 * Reads and changes school classes and their student enrollments through the EF context, gating
 * each write by the current user's role and then by the shared licence access state. Class reads
 * go through ScopedClasses, which narrows the query to the current teacher's classes whenever the
 * user context carries a teacher id. The enrolled-students query applies the same narrowing on its
 * own. Every write runs its role check first and then the licensed-write guard, and only after
 * both does it load or save any row.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Domain.Licensing;
using Madrasati.Services.Security;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Classes;

/// <summary>
/// Classes and their enrollments. A teacher sees only their own classes; administrators manage
/// classes, and administrators and receptionists manage enrollments. An enrollment keeps one row
/// per class and student: removing deactivates it and enrolling again reactivates it.
/// </summary>
public class ClassService : IClassService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUserContext _user;
    private readonly ILicenseAccessState _licenseAccessState;

    public ClassService(AppDbContext db, ICurrentUserContext user, ILicenseAccessState licenseAccessState)
    {
        _db = db;
        _user = user;
        _licenseAccessState = licenseAccessState;
    }

    public async Task<IReadOnlyList<SchoolClass>> GetAllAsync(string? search = null, bool activeOnly = true)
    {
        // Include loads each class's teacher, so the search below can filter on teacher names and
        // callers get the teacher with each class. AsQueryable keeps the variable a plain
        // IQueryable so that the Where results can be assigned back to it.
        var q = ScopedClasses().Include(c => c.Teacher).AsQueryable();
        // With activeOnly false, inactive classes come back as well, but the teacher scope still
        // applies.
        if (activeOnly)
            q = q.Where(c => c.IsActive);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed text is matched anywhere in each field with LIKE, so a search of " Ali "
            // becomes the pattern %Ali%. A class without a teacher can still match on its own
            // name, level or schedule.
            var s = search.Trim();
            q = q.Where(c =>
                EF.Functions.Like(c.Name, $"%{s}%") ||
                EF.Functions.Like(c.Level, $"%{s}%") ||
                EF.Functions.Like(c.Schedule, $"%{s}%") ||
                (c.Teacher != null && (EF.Functions.Like(c.Teacher.FirstName, $"%{s}%") ||
                                       EF.Functions.Like(c.Teacher.LastName, $"%{s}%"))));
        }

        // Sorting by name happens in the database query, after every filter above.
        return await q.OrderBy(c => c.Name).ToListAsync();
    }

    /// <summary>
    /// A class outside the teacher's scope yields null, the same answer as an id that does not
    /// exist.
    /// </summary>
    public Task<SchoolClass?> GetByIdAsync(int id)
        => ScopedClasses().Include(c => c.Teacher).FirstOrDefaultAsync(c => c.Id == id);

    public async Task<SchoolClass> AddAsync(SchoolClass schoolClass)
    {
        // Both guards run before the class is added. The same instance, now tracked and saved, is
        // returned to the caller.
        ServiceOperationGuard.RequireAdministrator(_user, "add classes");
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);
        _db.Classes.Add(schoolClass);
        await _db.SaveChangesAsync();
        return schoolClass;
    }

    public async Task<bool> UpdateAsync(SchoolClass schoolClass)
    {
        // A non-administrator gets false, the same answer as a missing class. The licence guard is
        // reached only by administrators.
        if (!_user.IsAdmin)
            return false;
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);
        // The stored row is read without the teacher scope. SetValues copies every scalar property
        // of the passed object onto it by name, including any the caller left at defaults. Only
        // properties whose values differ are marked modified, and navigations such as Teacher are
        // not copied.
        var existing = await _db.Classes.FirstOrDefaultAsync(c => c.Id == schoolClass.Id);
        if (existing is null) return false;
        _db.Entry(existing).CurrentValues.SetValues(schoolClass);
        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        if (!_user.IsAdmin)
            return false;
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);
        // FindAsync returns the already tracked instance without a query when the context holds
        // this class.
        var schoolClass = await _db.Classes.FindAsync(id);
        if (schoolClass is null) return false;
        // Enrollments and attendance go with the class; its fee plans are kept without a class,
        // which EF clears only on plans it has loaded.
        await _db.FeeStructures.Where(f => f.SchoolClassId == id).LoadAsync();
        _db.Classes.Remove(schoolClass);
        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<IReadOnlyList<Student>> GetEnrolledStudentsAsync(int classId)
    {
        // Both the enrollment and the student must be active, so a deactivated student drops out
        // even while the enrollment stays active. A teacher asking about another teacher's class
        // gets an empty list, and a user with no teacher id passes the second filter for every
        // row.
        return await _db.ClassEnrollments
            .Where(e => e.SchoolClassId == classId && e.IsActive && e.Student.IsActive)
            .Where(e => _user.TeacherId == null || e.SchoolClass.TeacherId == _user.TeacherId)
            .Select(e => e.Student)
            .OrderBy(s => s.LastName).ThenBy(s => s.FirstName)
            .ToListAsync();
    }

    public async Task<IReadOnlyList<Student>> GetAvailableStudentsAsync(int classId)
    {
        // Lists active students with no active enrollment in this class, so a student whose
        // enrollment was removed appears again and can be re-enrolled. An id with no enrollments
        // lists every active student.
        return await _db.Students
            .Where(s => s.IsActive && !_db.ClassEnrollments.Any(e => e.SchoolClassId == classId && e.StudentId == s.Id && e.IsActive))
            .OrderBy(s => s.LastName).ThenBy(s => s.FirstName)
            .ToListAsync();
    }

    public async Task<bool> EnrollStudentAsync(int classId, int studentId)
    {
        if (!CanManageEnrollments())
            return false;
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);
        // Both ids must exist before anything is written. IsActive is not tested here, so inactive
        // classes or students still pass.
        if (!await _db.Classes.AnyAsync(c => c.Id == classId) || !await _db.Students.AnyAsync(s => s.Id == studentId))
            return false;

        // This lookup ignores IsActive, so it finds the single row kept for this class and student
        // whatever its state. The branches below create that row, refuse an active duplicate, or
        // revive an inactive one.
        var enrollment = await _db.ClassEnrollments
            .FirstOrDefaultAsync(e => e.SchoolClassId == classId && e.StudentId == studentId);
        if (enrollment is null)
        {
            // IsActive is not set here, so a new row starts with whatever value the entity gives
            // it.
            _db.ClassEnrollments.Add(new ClassEnrollment
            {
                SchoolClassId = classId,
                StudentId = studentId,
                EnrollmentDate = DateTime.UtcNow
            });
        }
        else if (enrollment.IsActive)
        {
            // Enrolling a student who is already active in the class returns false without saving.
            return false;
        }
        else
        {
            // Reactivating resets the enrollment date to the current UTC time, so the earlier date
            // is overwritten.
            enrollment.IsActive = true;
            enrollment.EnrollmentDate = DateTime.UtcNow;
        }

        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> RemoveEnrollmentAsync(int classId, int studentId)
    {
        if (!CanManageEnrollments())
            return false;
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);
        // Only an active row qualifies, so a second removal of the same student returns false.
        var enrollment = await _db.ClassEnrollments
            .FirstOrDefaultAsync(e => e.SchoolClassId == classId && e.StudentId == studentId && e.IsActive);
        if (enrollment is null)
            return false;

        // The row stays, so charges keyed by the enrollment keep their link.
        enrollment.IsActive = false;
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// A teacher sees only classes assigned to them, active or not. Any user without a teacher id
    /// sees every class.
    /// </summary>
    private IQueryable<SchoolClass> ScopedClasses()
        => _user.TeacherId is { } teacherId ? _db.Classes.Where(c => c.TeacherId == teacherId) : _db.Classes;

    /// <summary>
    /// The same roles that manage students.
    /// </summary>
    private bool CanManageEnrollments() => _user.IsAdmin || _user.User?.Role == UserRole.Receptionist;
}
