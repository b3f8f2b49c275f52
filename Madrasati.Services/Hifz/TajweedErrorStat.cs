/*
 * Immutable record of one error type's three localized names, count and percentage.
 */
namespace Madrasati.Services.Hifz;

/// <summary>
/// Percentage is stored exactly as passed, with no range check or rounding here.
/// </summary>
public record TajweedErrorStat(int ErrorTypeId, string NameArabic, string NameEnglish, string NameFrench, int Count, double Percentage);
