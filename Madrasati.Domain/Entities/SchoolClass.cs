namespace Madrasati.Domain.Entities;

/// <summary>
/// A class (halaqa); stored in the "Classes" table.
/// </summary>
public class SchoolClass : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string Schedule { get; set; } = string.Empty;
    /// <summary>
    /// Null when no teacher is assigned.
    /// </summary>
    public int? TeacherId { get; set; }
    public Teacher? Teacher { get; set; }
    public bool IsActive { get; set; } = true;
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty and is filled only when the enrollments are loaded.
    /// </summary>
    public ICollection<ClassEnrollment> Enrollments { get; set; } = new List<ClassEnrollment>();
}
