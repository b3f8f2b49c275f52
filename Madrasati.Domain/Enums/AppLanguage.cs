namespace Madrasati.Domain.Enums;

/// <summary>
/// Interface and document language; Arabic is the default.
/// </summary>
public enum AppLanguage
{
    Arabic,
    French,
    English
}
