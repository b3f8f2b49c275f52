/*
 * Turns a license validation result into what the license panel shows: a title, a detail line, a
 * hex accent colour, an icon name and an actions text, with the text looked up through
 * LocalizationManager. A result that is not read-only gets the active look. Otherwise the checks
 * run in order: suspended, then expired, then a generic view-only fallback. Because of that order,
 * a message mentioning both words shows as suspended.
 */
using Madrasati.Services.Licensing;

namespace Madrasati.WPF.Helpers;

internal static class LicensePresentation
{
    public static LicensePresentationState FromValidation(
        LicenseValidationResult result)
    {
        if (!result.IsExpiredReadOnly)
        {
            return new LicensePresentationState(
                LocalizationManager.Get("About_Active"),
                LocalizationManager.Get("About_LicenseValid"),
                "#0F766E",
                "ShieldCheckOutline",
                LocalizationManager.Get("License_ActivatedActions"));
        }

        // The suspended and expired tests match English words in the result's message without
        // regard to case, so a message that lacks these words falls through to the view-only
        // state.
        if (IsSuspended(result.Message))
        {
            return new LicensePresentationState(
                LocalizationManager.Get("License_StatusSuspended"),
                LocalizationManager.Get("License_StatusSuspendedDetail"),
                "#B45309",
                "AlertCircleOutline",
                LocalizationManager.Get("License_ViewOnlyActions"));
        }

        if (IsExpired(result))
        {
            return new LicensePresentationState(
                LocalizationManager.Get("License_StatusExpired"),
                LocalizationManager.Get("License_StatusExpiredDetail"),
                "#B45309",
                "AlertCircleOutline",
                LocalizationManager.Get("License_ViewOnlyActions"));
        }

        return new LicensePresentationState(
            LocalizationManager.Get("License_StatusViewOnly"),
            LocalizationManager.Get("License_StatusViewOnlyDetail"),
            "#B45309",
            "AlertCircleOutline",
            LocalizationManager.Get("License_ViewOnlyActions"));
    }

    private static bool IsSuspended(string message)
    {
        return !string.IsNullOrWhiteSpace(message) &&
            message.Contains("suspended", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parsed as (message mentions "expired") OR (expiry date is not after now); when License is
    /// null the lifted comparison is false.
    /// </summary>
    private static bool IsExpired(LicenseValidationResult result)
    {
        return !string.IsNullOrWhiteSpace(result.Message) &&
            result.Message.Contains("expired", StringComparison.OrdinalIgnoreCase) ||
            result.License?.ExpiresOnUtc <= DateTime.UtcNow;
    }
}
