/*
 * Builds a single list of country dialing options from the phone-number library's supported
 * regions, each with an upper-case two-letter code, an English name and a calling code prefixed
 * with "+". Build passes each region through CreateCountryOption and GetCountryName, drops those
 * without a calling code or name, and then sorts the priority codes first. The lookup methods
 * search that list ignoring case, and FlagFromIso2 turns a code into a flag emoji.
 */
namespace Madrasati.WPF.Helpers;

public static class CountryDialOptions
{
    public static CountryDialOption? FindByIso2(string iso2)
    {
        return All.FirstOrDefault(country =>
            string.Equals(country.Iso2, iso2, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// When several countries share a code, the first one in All's order wins. For example, CA
    /// (priority 13) comes before US (priority 14).
    /// </summary>
    public static CountryDialOption? FindByDialCode(string dialCode)
    {
        return All.FirstOrDefault(country =>
            string.Equals(country.DialCode, dialCode, StringComparison.OrdinalIgnoreCase));
    }

    public static string FlagFromIso2(string iso2)
    {
        if (string.IsNullOrWhiteSpace(iso2) || iso2.Length != 2)
            return string.Empty;

        var normalized = iso2.ToUpperInvariant();
        // Upper-casing first means digits or other symbols are the only characters rejected here.
        if (!normalized.All(char.IsAsciiLetterUpper))
            return string.Empty;

        // Each letter maps to a regional indicator symbol counted from U+1F1E6. For example, "fr"
        // gives F (offset 5) as U+1F1EB and R (offset 17) as U+1F1F7.
        return string.Concat(normalized.Select(letter =>
            char.ConvertFromUtf32(0x1F1E6 + (letter - 'A'))));
    }

    private static readonly string[] PriorityCountryCodes =
    [
        "DZ", "FR", "MA", "TN", "EG", "SA", "AE", "TR", "ES", "IT", "DE", "GB", "BE", "CA", "US"
    ];

    private static readonly IReadOnlyDictionary<string, string> SpecialCountryNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["AC"] = "Ascension Island",
            ["TA"] = "Tristan da Cunha",
            ["XK"] = "Kosovo"
        };

    /// <summary>
    /// Static initializers run in source order, so this must stay below both fields that Build
    /// reads. Otherwise those fields would still be null.
    /// </summary>
    public static IReadOnlyList<CountryDialOption> All { get; } = Build();

    private static IReadOnlyList<CountryDialOption> Build()
    {
        var phoneUtil = PhoneNumbers.PhoneNumberUtil.GetInstance();
        var priorityMap = PriorityCountryCodes
            .Select((code, index) => new { code, index })
            .ToDictionary(item => item.code, item => item.index, StringComparer.OrdinalIgnoreCase);

        return phoneUtil.GetSupportedRegions()
            .Where(region => region.Length == 2)
            .Select(region => CreateCountryOption(phoneUtil, region))
            .OfType<CountryDialOption>()
            .OrderBy(country =>
                priorityMap.TryGetValue(country.Iso2, out var priority)
                    ? priority
                    : int.MaxValue)
            .ThenBy(country => country.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static CountryDialOption? CreateCountryOption(
        PhoneNumbers.PhoneNumberUtil phoneUtil,
        string iso2)
    {
        var normalized = iso2.ToUpperInvariant();
        var countryCode = phoneUtil.GetCountryCodeForRegion(normalized);
        // A result of zero or less means the library has no calling code, so the region is
        // dropped.
        if (countryCode <= 0)
            return null;

        var name = GetCountryName(normalized);
        if (string.IsNullOrWhiteSpace(name))
            return null;

        return new CountryDialOption(
            normalized,
            name,
            name,
            "+" + countryCode.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static string GetCountryName(string iso2)
    {
        if (SpecialCountryNames.TryGetValue(iso2, out var specialName))
            return specialName;

        try
        {
            return new System.Globalization.RegionInfo(iso2).EnglishName;
        }
        catch (ArgumentException)
        {
            // The empty name makes CreateCountryOption skip this region.
            return string.Empty;
        }
    }
}
