/*
 * Teacher records: filtered listing that is active-only by default, nullable lookup by id, add,
 * and update and delete with bool outcomes.
 */
using Madrasati.Domain.Entities;

namespace Madrasati.Services.Teachers;

public interface ITeacherService
{
    Task<IReadOnlyList<Teacher>> GetAllAsync(string? search = null, bool activeOnly = true);
    Task<Teacher?> GetByIdAsync(int id);
    Task<Teacher> AddAsync(Teacher teacher);
    Task<bool> UpdateAsync(Teacher teacher);
    Task<bool> DeleteAsync(int id);
}
