namespace Madrasati.Domain.Enums;

/// <summary>
/// The name is printed after amounts; DZD is the default.
/// </summary>
public enum CurrencyCode
{
    DZD,
    SYP,
    NGN
}

public static class CurrencyDisplay
{
    public static string FormatAmount(decimal amount, CurrencyCode currency) => $"{amount:N2} {currency}";
}
