namespace Madrasati.Domain.Entities;

/// <summary>
/// A surah of the Quran, keyed by its number (1 to 114).
/// </summary>
public class Surah
{
    public int Number { get; set; }
    public string NameArabic { get; set; } = string.Empty;
    public string NameTransliteration { get; set; } = string.Empty;
    public string NameEnglish { get; set; } = string.Empty;
    public int AyahCount { get; set; }

    public string DisplayName => $"{Number}. {NameArabic} ({NameTransliteration})";
}
