using Madrasati.Domain.Enums;

namespace Madrasati.Domain.Entities;

/// <summary>
/// One student's status in one class on one date. Status None counts as unrecorded.
/// </summary>
public class AttendanceRecord : BaseEntity
{
    public int StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public int SchoolClassId { get; set; }
    public SchoolClass SchoolClass { get; set; } = null!;
    public DateTime Date { get; set; }
    public AttendanceStatus Status { get; set; }
    public string Notes { get; set; } = string.Empty;
}
