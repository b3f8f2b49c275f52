namespace Madrasati.Domain.Entities;

/// <summary>
/// Links a student to a class from EnrollmentDate. A new enrollment starts active.
/// </summary>
public class ClassEnrollment : BaseEntity
{
    public int StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public int SchoolClassId { get; set; }
    public SchoolClass SchoolClass { get; set; } = null!;
    public DateTime EnrollmentDate { get; set; }
    public bool IsActive { get; set; } = true;
}
