/*
 * Student management: listing with or without class membership, paged variants of both, nullable
 * lookup, add, update, delete, an active flag setter, and the classes a student is enrolled in.
 */
using Madrasati.Domain.Entities;

namespace Madrasati.Services.Students;

public interface IStudentService
{
    Task<IReadOnlyList<StudentWithClasses>> GetAllWithClassesAsync(string? search = null, bool activeOnly = true);
    Task<IReadOnlyList<Student>> GetAllAsync(string? search = null, bool activeOnly = true);
    /// <summary>
    /// pageNumber defaults to 1, but pageSize defaults to 100 here and to 60 for the with-classes
    /// page, so callers relying on defaults get different page sizes.
    /// </summary>
    Task<PagedResult<Student>> GetPageAsync(string? search = null, bool activeOnly = true, int pageNumber = 1, int pageSize = 100);
    Task<PagedResult<StudentWithClasses>> GetPageWithClassesAsync(string? search = null, bool activeOnly = true, int pageNumber = 1, int pageSize = 60);
    Task<Student?> GetByIdAsync(int id);
    Task<Student> AddAsync(Student student);
    Task<bool> UpdateAsync(Student student);
    Task<bool> DeleteAsync(int id);
    Task<bool> SetActiveAsync(int id, bool active);
    Task<IReadOnlyList<SchoolClass>> GetEnrolledClassesAsync(int studentId);
}
