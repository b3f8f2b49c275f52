/*
 * Maps a failed online license response to a failure reason, checking structured metadata first
 * and falling back to free-text message matching. Metadata values under the keys status, reason,
 * failureReason and code are joined and tested for a fixed sequence of markers, and the first
 * match decides the result. If the metadata yields nothing, the message is searched
 * case-insensitively for known phrases, again in a fixed order. Unknown is returned when no phrase
 * matches.
 */
namespace Wellalia.Licensing;

internal static class WellaliaOnlineFailureClassifier
{
    /// <summary>
    /// Returns None only when the metadata gives no match and the message is null, empty or
    /// whitespace. A metadata dictionary with no recognised value does not by itself produce a
    /// result.
    /// </summary>
    public static WellaliaOnlineLicenseFailureReason Classify(
        string? message,
        IReadOnlyDictionary<string, string>? metadata)
    {
        if (metadata is not null)
        {
            // Key names are compared ignoring case, and matching values are joined with spaces.
            // For example, status "active" and reason "license_revoked" give "active
            // license_revoked", which later matches Revoked.
            var machineStatus = string.Join(
                ' ',
                metadata
                    .Where(
                        static pair =>
                            pair.Key.Equals("status", StringComparison.OrdinalIgnoreCase) ||
                            pair.Key.Equals("reason", StringComparison.OrdinalIgnoreCase) ||
                            pair.Key.Equals("failureReason", StringComparison.OrdinalIgnoreCase) ||
                            pair.Key.Equals("code", StringComparison.OrdinalIgnoreCase))
                    .Select(static pair => pair.Value));
            // The normalised copy drops every character that is not a letter or digit and
            // uppercases the rest. This lets compound codes such as "machine_limit" or
            // "Device-Limit" match MACHINELIMIT and DEVICELIMIT.
            var normalizedMachineStatus = Normalize(machineStatus);

            // The four lifecycle words are tested against the raw joined text, ignoring case.
            // Because the checks run in order, a value containing both "banned" and "expired" is
            // classified as Banned.
            if (Contains(machineStatus, "banned"))
            {
                return WellaliaOnlineLicenseFailureReason.Banned;
            }

            if (Contains(machineStatus, "revoked"))
            {
                return WellaliaOnlineLicenseFailureReason.Revoked;
            }

            if (Contains(machineStatus, "suspended"))
            {
                return WellaliaOnlineLicenseFailureReason.Suspended;
            }

            if (Contains(machineStatus, "expired"))
            {
                return WellaliaOnlineLicenseFailureReason.Expired;
            }

            if (normalizedMachineStatus.Contains("PRODUCTDISABLED", StringComparison.Ordinal))
            {
                return WellaliaOnlineLicenseFailureReason.ProductDisabled;
            }

            if (normalizedMachineStatus.Contains("PRODUCTMISMATCH", StringComparison.Ordinal))
            {
                return WellaliaOnlineLicenseFailureReason.ProductMismatch;
            }

            if (normalizedMachineStatus.Contains("MACHINELIMIT", StringComparison.Ordinal) ||
                normalizedMachineStatus.Contains("DEVICELIMIT", StringComparison.Ordinal))
            {
                return WellaliaOnlineLicenseFailureReason.MachineLimitReached;
            }

            if (normalizedMachineStatus.Contains("MACHINENOTACTIVATED", StringComparison.Ordinal) ||
                normalizedMachineStatus.Contains("DEVICENOTACTIVATED", StringComparison.Ordinal))
            {
                return WellaliaOnlineLicenseFailureReason.MachineNotActivated;
            }

            // NOTFOUND is tested after the machine-activation markers, so "machine_not_activated"
            // returns earlier while a code like "machine_not_found" still reaches this branch.
            if (normalizedMachineStatus.Contains("NOTFOUND", StringComparison.Ordinal))
            {
                return WellaliaOnlineLicenseFailureReason.NotFound;
            }

            if (normalizedMachineStatus.Contains("RATELIMIT", StringComparison.Ordinal) ||
                normalizedMachineStatus.Contains("TOOMANYREQUESTS", StringComparison.Ordinal))
            {
                return WellaliaOnlineLicenseFailureReason.RateLimited;
            }
        }

        // Reached when metadata is null or none of its values matched. The refused, network,
        // timeout and invalid-response reasons can only come from the message text.
        if (string.IsNullOrWhiteSpace(message))
        {
            return WellaliaOnlineLicenseFailureReason.None;
        }

        if (Contains(message, "banned"))
        {
            return WellaliaOnlineLicenseFailureReason.Banned;
        }

        if (Contains(message, "revoked"))
        {
            return WellaliaOnlineLicenseFailureReason.Revoked;
        }

        if (Contains(message, "suspended"))
        {
            return WellaliaOnlineLicenseFailureReason.Suspended;
        }

        if (Contains(message, "expired"))
        {
            return WellaliaOnlineLicenseFailureReason.Expired;
        }

        if (Contains(message, "product is disabled"))
        {
            return WellaliaOnlineLicenseFailureReason.ProductDisabled;
        }

        if (Contains(message, "does not belong to this product") ||
            Contains(message, "belongs to another product"))
        {
            return WellaliaOnlineLicenseFailureReason.ProductMismatch;
        }

        if (Contains(message, "already activated on another computer") ||
            Contains(message, "machine activation limit"))
        {
            return WellaliaOnlineLicenseFailureReason.MachineLimitReached;
        }

        if (Contains(message, "not activated for this license"))
        {
            return WellaliaOnlineLicenseFailureReason.MachineNotActivated;
        }

        if (Contains(message, "not found"))
        {
            return WellaliaOnlineLicenseFailureReason.NotFound;
        }

        if (Contains(message, "too many activation attempts") ||
            Contains(message, "too many requests") ||
            Contains(message, "rate limit"))
        {
            return WellaliaOnlineLicenseFailureReason.RateLimited;
        }

        if (Contains(message, "refused"))
        {
            return WellaliaOnlineLicenseFailureReason.Refused;
        }

        // Network phrases are checked before "timed out", so a message such as "Service
        // unavailable: request timed out" resolves to NetworkUnavailable rather than Timeout.
        if (Contains(message, "could not be reached") ||
            Contains(message, "temporarily unavailable") ||
            Contains(message, "service unavailable") ||
            Contains(message, "bad gateway") ||
            Contains(message, "gateway timeout"))
        {
            return WellaliaOnlineLicenseFailureReason.NetworkUnavailable;
        }

        if (Contains(message, "timed out"))
        {
            return WellaliaOnlineLicenseFailureReason.Timeout;
        }

        if (Contains(message, "unreadable response") ||
            Contains(message, "empty response"))
        {
            return WellaliaOnlineLicenseFailureReason.InvalidResponse;
        }

        return WellaliaOnlineLicenseFailureReason.Unknown;
    }

    private static bool Contains(string value, string text)
    {
        return value.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null input is treated as empty, so the result is an empty string rather than an exception.
    /// </summary>
    private static string Normalize(string value)
    {
        return new string(
            (value ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());
    }
}
