/*
 * Manages school classes through filtered listing, a nullable lookup by id, add, update and
 * delete, plus enrolling students into a class and removing them.
 */
using Madrasati.Domain.Entities;

namespace Madrasati.Services.Classes;

public interface IClassService
{
    Task<IReadOnlyList<SchoolClass>> GetAllAsync(string? search = null, bool activeOnly = true);
    Task<SchoolClass?> GetByIdAsync(int id);
    Task<SchoolClass> AddAsync(SchoolClass schoolClass);
    Task<bool> UpdateAsync(SchoolClass schoolClass);
    Task<bool> DeleteAsync(int id);

    /// <summary>
    /// Enrolment members are keyed by class id, and enrol and remove also take a student id and
    /// return a bool outcome.
    /// </summary>
    Task<IReadOnlyList<Student>> GetEnrolledStudentsAsync(int classId);
    Task<IReadOnlyList<Student>> GetAvailableStudentsAsync(int classId);
    Task<bool> EnrollStudentAsync(int classId, int studentId);
    Task<bool> RemoveEnrollmentAsync(int classId, int studentId);
}
