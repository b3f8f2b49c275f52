namespace Madrasati.WPF.Helpers;

/// <summary>
/// A country for the phone number picker: ISO code, name, the name shown in the list, and dial
/// prefix such as "+213".
/// </summary>
public sealed record CountryDialOption(string Iso2, string Name, string DisplayName, string DialCode);
