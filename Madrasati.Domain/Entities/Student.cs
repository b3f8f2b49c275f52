/*
 * A student's record: identity, parent contact, enrolment date, free notes and an active flag that
 * starts true.
 */
using Madrasati.Domain.Enums;

namespace Madrasati.Domain.Entities;

public class Student : BaseEntity
{
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public DateTime DateOfBirth { get; set; }
    public Gender Gender { get; set; }
    public string ParentName { get; set; } = string.Empty;
    public string ParentPhone { get; set; } = string.Empty;
    public DateTime EnrollmentDate { get; set; }
    public bool IsActive { get; set; } = true;
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Trimmed, so an empty FirstName gives just the LastName, with no stray space.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
}
