using Madrasati.Domain.Enums;

namespace Madrasati.Domain.Entities;

public class MemorizationRecord : BaseEntity
{
    public int StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public int SurahNumber { get; set; }
    public string SurahName { get; set; } = string.Empty;
    public int FromAyah { get; set; }
    public int ToAyah { get; set; }
    /// <summary>
    /// Defaults to New, the first status value.
    /// </summary>
    public MemorizationStatus Status { get; set; }
    public DateTime MemorizedOn { get; set; }
    /// <summary>
    /// Null until the passage is reviewed.
    /// </summary>
    public DateTime? ReviewedOn { get; set; }
    public string Notes { get; set; } = string.Empty;
}
