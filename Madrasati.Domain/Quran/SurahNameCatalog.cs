using System.Globalization;
using Madrasati.Domain.Enums;

namespace Madrasati.Domain.Quran;

/// <summary>
/// Surah names in every language, from the same list the database is seeded with.
/// </summary>
public static class SurahNameCatalog
{
    // Case, diacritics, spaces and punctuation are ignored, so "al fatiha" finds "Al-Fatihah".
    private const CompareOptions NameComparison =
        CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreSymbols;

    /// <summary>
    /// Numbers of the surahs whose Arabic, transliterated or English name contains the search
    /// text; none for blank text.
    /// </summary>
    public static int[] FindMatchingNumbers(string search)
    {
        if (string.IsNullOrWhiteSpace(search))
            return [];

        var compare = CultureInfo.InvariantCulture.CompareInfo;
        var term = FoldArabic(search.Trim());
        return SurahSeed.All
            .Where(s => compare.IndexOf(FoldArabic(s.NameArabic), term, NameComparison) >= 0
                || compare.IndexOf(s.NameTransliteration, term, NameComparison) >= 0
                || compare.IndexOf(s.NameEnglish, term, NameComparison) >= 0)
            .Select(s => s.Number)
            .ToArray();
    }

    /// <summary>
    /// "Name from-to" with the surah's name in the given language: Arabic, the transliteration for
    /// French, the English name otherwise. A number outside the catalog keeps the stored name.
    /// </summary>
    public static string FormatRange(int surahNumber, int fromAyah, int toAyah, AppLanguage language, string? surahName)
    {
        var surah = SurahSeed.All.FirstOrDefault(s => s.Number == surahNumber);
        var name = surah is null
            ? (string.IsNullOrWhiteSpace(surahName) ? surahNumber.ToString(CultureInfo.InvariantCulture) : surahName.Trim())
            : language switch
            {
                AppLanguage.Arabic => surah.NameArabic,
                AppLanguage.French => surah.NameTransliteration,
                _ => surah.NameEnglish
            };
        return $"{name} {fromAyah}-{toAyah}";
    }

    /// <summary>
    /// Spellings people type interchangeably become one letter, so "الاخلاص" finds "الإخلاص" and
    /// "الضحي" finds "الضحى".
    /// </summary>
    private static string FoldArabic(string text) => string.Concat(text.Select(c => c switch
    {
        'أ' or 'إ' or 'آ' or 'ٱ' => 'ا',
        'ى' => 'ي',
        'ة' => 'ه',
        _ => c
    }));
}
