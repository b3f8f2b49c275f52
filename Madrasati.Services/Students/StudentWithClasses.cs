/*
 * Pairs a Student entity with a read-only list of SchoolClass entities.
 */
using Madrasati.Domain.Entities;

namespace Madrasati.Services.Students;

public record StudentWithClasses(Student Student, IReadOnlyList<SchoolClass> Classes);
