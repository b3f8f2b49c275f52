/*
 * Reads and changes Teacher rows through the Entity Framework context, limiting what the current
 * user can see and do. When the user context carries a TeacherId, reads are narrowed to that one
 * teacher, and writes require an administrator. Each write calls EnsureWriteAccess, which throws
 * while the license is read-only, before touching the context.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Licensing;
using Madrasati.Services.Security;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Teachers;

public class TeacherService : ITeacherService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUserContext _user;
    private readonly ILicenseAccessState _licenseAccessState;

    public TeacherService(AppDbContext db, ICurrentUserContext user, ILicenseAccessState licenseAccessState)
    {
        _db = db;
        _user = user;
        _licenseAccessState = licenseAccessState;
    }

    public async Task<IReadOnlyList<Teacher>> GetAllAsync(string? search = null, bool activeOnly = true)
    {
        var q = _db.Teachers.AsQueryable();

        // A user tied to a teacher sees only their own record, whatever the search.
        if (_user.TeacherId is { } teacherId)
        {
            q = q.Where(t => t.Id == teacherId);
        }

        if (activeOnly)
        {
            q = q.Where(t => t.IsActive);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed text may appear anywhere in first name, last name, phone or
            // specialization, and one matching field is enough.
            var s = search.Trim();
            q = q.Where(x =>
                EF.Functions.Like(x.FirstName, $"%{s}%") ||
                EF.Functions.Like(x.LastName, $"%{s}%") ||
                EF.Functions.Like(x.Phone, $"%{s}%") ||
                EF.Functions.Like(x.Specialization, $"%{s}%"));
        }

        return await q.OrderBy(t => t.LastName).ThenBy(t => t.FirstName).ToListAsync();
    }

    public Task<Teacher?> GetByIdAsync(int id)
    {
        // Asking for another teacher's id returns null, like a missing row, without querying.
        if (_user.TeacherId is { } teacherId && teacherId != id)
        {
            return Task.FromResult<Teacher?>(null);
        }

        return _db.Teachers.FirstOrDefaultAsync(t => t.Id == id);
    }

    public async Task<Teacher> AddAsync(Teacher teacher)
    {
        // Non-admins get an exception here, whereas UpdateAsync and DeleteAsync return false.
        if (!_user.IsAdmin)
            throw new UnauthorizedAccessException("Only administrators can add teachers.");

        EnsureWriteAccess();
        _db.Teachers.Add(teacher);
        await _db.SaveChangesAsync();
        return teacher;
    }

    public async Task<bool> UpdateAsync(Teacher teacher)
    {
        if (!_user.IsAdmin)
            return false;

        EnsureWriteAccess();
        var existing = await _db.Teachers.FirstOrDefaultAsync(t => t.Id == teacher.Id);
        if (existing is null) return false;
        // Copies values from the passed teacher onto the tracked row, so only columns that differ
        // are saved.
        _db.Entry(existing).CurrentValues.SetValues(teacher);
        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        if (!_user.IsAdmin)
            return false;

        EnsureWriteAccess();
        var teacher = await _db.Teachers.FindAsync(id);
        if (teacher is null) return false;
        _db.Teachers.Remove(teacher);
        await _db.SaveChangesAsync();
        return true;
    }

    private void EnsureWriteAccess()
    {
        if (!_licenseAccessState.IsReadOnly)
        {
            return;
        }

        // A blank Reason falls back to a default message.
        throw new LicenseReadOnlyException(string.IsNullOrWhiteSpace(_licenseAccessState.Reason)
            ? "License has expired. Read-only mode is enabled."
            : _licenseAccessState.Reason);
    }
}
