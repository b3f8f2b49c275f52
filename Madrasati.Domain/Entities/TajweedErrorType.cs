/*
 * A tajweed error kind: a code, Arabic, English and French names, an active flag, and its own Id.
 */
namespace Madrasati.Domain.Entities;

public class TajweedErrorType
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string NameArabic { get; set; } = string.Empty;
    public string NameEnglish { get; set; } = string.Empty;
    public string NameFrench { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
