using Madrasati.Domain.Enums;

namespace Madrasati.Domain.Entities;

public class HifzSession : BaseEntity
{
    public int StudentId { get; set; }
    public Student Student { get; set; } = null!;
    /// <summary>
    /// Null records a session with no teacher.
    /// </summary>
    public int? TeacherId { get; set; }
    public Teacher? Teacher { get; set; }
    public int SurahNumber { get; set; }
    /// <summary>
    /// Kept beside the number. FormatRange uses a stored name only for numbers outside the catalog.
    /// </summary>
    public string SurahName { get; set; } = string.Empty;
    public int FromAyah { get; set; }
    public int ToAyah { get; set; }
    public QiraAh QiraAh { get; set; }
    /// <summary>
    /// A session built without a grade is Excellent, the first value.
    /// </summary>
    public HifzSessionGrade Grade { get; set; }
    public DateTime SessionDate { get; set; }
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Joined with the Arabic comma. A link whose type is not loaded adds nothing, so two errors
    /// with one type loaded give one name.
    /// </summary>
    public ICollection<HifzSessionTajweedError> TajweedErrors { get; set; } = new List<HifzSessionTajweedError>();

    /// <summary>
    /// The Arabic names of the loaded error types; empty unless TajweedErrors and their types
    /// were included.
    /// </summary>
    public string TajweedErrorsText => string.Join("، ", TajweedErrors
        .Select(e => e.TajweedErrorType?.NameArabic)
        .Where(name => !string.IsNullOrWhiteSpace(name)));
}
