using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Wellalia.Licensing;

public sealed record WellaliaOnlineCheckState(
    DateTime LastSuccessfulCheckUtc,
    string? ProductCode,
    string? MachineCode,
    string? LicenseKey,
    string? LicenseId);

public sealed record WellaliaOnlineCheckResult(
    bool IsCurrent,
    string? Message,
    WellaliaOnlineCheckState? State,
    DateTime? NextRequiredCheckUtc)
{
    public bool IsWithinGrace { get; init; }

    public DateTime? GraceDeadlineUtc { get; init; }

    /// <summary>
    /// Only a detected clock rollback sets this to false.
    /// </summary>
    public bool IsClockValid { get; init; } = true;
}

/// <summary>
/// Reads and writes the encrypted record of the last successful online check.
/// </summary>
public static class WellaliaOnlineCheckStore
{
    public static Task<WellaliaOnlineCheckResult> ValidateAsync(
        string statePath,
        string? productCode,
        string? machineCode,
        string? licenseKey,
        string? licenseId,
        string? sharedSecret,
        int intervalDays,
        int graceDays = 0,
        DateTime? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        if (intervalDays <= 0)
            return Task.FromResult(new WellaliaOnlineCheckResult(true, "Online check policy is not required.", null, null)
            {
                IsWithinGrace = true
            });

        return ValidateWindowAsync(
            statePath,
            productCode,
            machineCode,
            licenseKey,
            licenseId,
            sharedSecret,
            TimeSpan.FromDays(Math.Max(1, intervalDays)),
            TimeSpan.FromDays(Math.Max(0, graceDays)),
            utcNow,
            cancellationToken: cancellationToken);
    }

    public static async Task<WellaliaOnlineCheckResult> ValidateWindowAsync(
        string statePath,
        string? productCode,
        string? machineCode,
        string? licenseKey,
        string? licenseId,
        string? sharedSecret,
        TimeSpan interval,
        TimeSpan grace,
        DateTime? utcNow = null,
        TimeSpan? futureClockTolerance = null,
        CancellationToken cancellationToken = default)
    {
        if (interval <= TimeSpan.Zero)
            return new WellaliaOnlineCheckResult(true, "Online check policy is not required.", null, null)
            {
                IsWithinGrace = true
            };

        var now = NormalizeUtc(utcNow ?? DateTime.UtcNow);
        var normalizedGrace = grace < TimeSpan.Zero ? TimeSpan.Zero : grace;
        var clockTolerance = futureClockTolerance ?? TimeSpan.FromMinutes(5);
        if (string.IsNullOrWhiteSpace(statePath) || !File.Exists(statePath))
        {
            // A missing state file gives no grace at all: the deadline is now.
            return new WellaliaOnlineCheckResult(false, "Online license check is required.", null, now)
            {
                IsWithinGrace = false,
                GraceDeadlineUtc = now
            };
        }

        WellaliaOnlineCheckState? state;
        try
        {
            state = WellaliaEncryptedFileCodec.Unprotect<WellaliaOnlineCheckState>(
                await File.ReadAllBytesAsync(statePath, cancellationToken),
                sharedSecret);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new WellaliaOnlineCheckResult(false, "Online license check state could not be verified.", null, now)
            {
                IsWithinGrace = false,
                GraceDeadlineUtc = now
            };
        }

        if (!Matches(state, productCode, machineCode, licenseKey, licenseId))
        {
            return new WellaliaOnlineCheckResult(false, "Online license check is required for this license.", state, now)
            {
                IsWithinGrace = false,
                GraceDeadlineUtc = now
            };
        }

        var previousCheck = NormalizeUtc(state.LastSuccessfulCheckUtc);
        // The saved check may sit up to the clock tolerance in the future before it counts as a
        // rollback. With the default 5 minutes and a last check at 12:00, a clock reading 11:56
        // passes and 11:54 fails.
        if (previousCheck > now.Add(clockTolerance))
        {
            return new WellaliaOnlineCheckResult(false, "System clock rollback was detected for the online license state.", state, now)
            {
                IsWithinGrace = false,
                GraceDeadlineUtc = now,
                IsClockValid = false
            };
        }

        // With a 7-day interval, 3-day grace and a last check on day 1, the check is due on day 8
        // and grace ends on day 11. Both ends are inclusive: at exactly dueAt the result is still
        // current, and at exactly graceDeadline it is still within grace.
        var dueAt = previousCheck.Add(interval);
        var graceDeadline = dueAt.Add(normalizedGrace);
        if (now > dueAt)
        {
            // NextRequiredCheckUtc is dueAt, which is already in the past here.
            return new WellaliaOnlineCheckResult(false, "Online license check is overdue.", state, dueAt)
            {
                IsWithinGrace = now <= graceDeadline,
                GraceDeadlineUtc = graceDeadline
            };
        }

        return new WellaliaOnlineCheckResult(true, "Online license check is current.", state, dueAt)
        {
            IsWithinGrace = true,
            GraceDeadlineUtc = graceDeadline
        };
    }

    public static async Task MarkSucceededAsync(
        string statePath,
        string? productCode,
        string? machineCode,
        string? licenseKey,
        string? licenseId,
        string? sharedSecret,
        DateTime? checkedOnUtc = null,
        CancellationToken cancellationToken = default)
    {
        var normalizedLicenseKey = Normalize(licenseKey);
        var normalizedLicenseId = Normalize(licenseId);
        // A state written with neither key nor id could never pass Matches, so nothing is written.
        if (string.IsNullOrWhiteSpace(normalizedLicenseKey) && string.IsNullOrWhiteSpace(normalizedLicenseId))
            return;

        var state = new WellaliaOnlineCheckState(
            NormalizeUtc(checkedOnUtc ?? DateTime.UtcNow),
            Normalize(productCode),
            Normalize(machineCode),
            normalizedLicenseKey,
            string.IsNullOrWhiteSpace(normalizedLicenseId) ? null : normalizedLicenseId);

        // GetFullPath gives a relative path a directory to create. A root path yields none, so
        // creation is skipped.
        var directory = Path.GetDirectoryName(Path.GetFullPath(statePath));
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var protectedBytes = WellaliaEncryptedFileCodec.Protect(state, sharedSecret);
        await File.WriteAllBytesAsync(statePath, protectedBytes, cancellationToken);
    }

    private static bool Matches(
        WellaliaOnlineCheckState state,
        string? productCode,
        string? machineCode,
        string? licenseKey,
        string? licenseId)
    {
        if (!string.Equals(Normalize(state.ProductCode), Normalize(productCode), StringComparison.Ordinal)
            || !string.Equals(Normalize(state.MachineCode), Normalize(machineCode), StringComparison.Ordinal))
        {
            return false;
        }

        var normalizedLicenseKey = Normalize(licenseKey);
        var normalizedLicenseId = Normalize(licenseId);
        // An omitted key or id matches any stored value, but at least one of them must be
        // supplied. Otherwise no state ever matches.
        var hasIdentity = !string.IsNullOrWhiteSpace(normalizedLicenseKey) || !string.IsNullOrWhiteSpace(normalizedLicenseId);
        var matchesKey = string.IsNullOrWhiteSpace(normalizedLicenseKey)
            || string.Equals(Normalize(state.LicenseKey), normalizedLicenseKey, StringComparison.Ordinal);
        var matchesId = string.IsNullOrWhiteSpace(normalizedLicenseId)
            || string.Equals(Normalize(state.LicenseId), normalizedLicenseId, StringComparison.Ordinal);
        return hasIdentity && matchesKey && matchesId;
    }

    /// <summary>
    /// A DateTime of Unspecified kind is treated as local time by ToUniversalTime.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so "ab-12 3" and "AB123" compare equal. This
    /// differs from the trim-only Normalize in the read-only policy.
    /// </summary>
    private static string Normalize(string? value)
        => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}

/// <summary>
/// Decides whether an invalid license may still open local work read-only.
/// </summary>
public static class WellaliaReadOnlyLicensePolicy
{
    public static bool CanOpenLocalWorkspace(
        WellaliaLicenseValidationResult validation,
        string? productCode,
        string? machineCode,
        DateTime? utcNow = null)
    {
        var license = validation.License;
        // Only invalid licenses for this same product and machine reach the read-only checks. A
        // valid license returns false here because it needs no fallback.
        if (validation.IsValid
            || license is null
            || !string.Equals(Normalize(license.ProductCode), Normalize(productCode), StringComparison.Ordinal)
            || !string.Equals(Normalize(license.MachineCode), Normalize(machineCode), StringComparison.Ordinal))
        {
            return false;
        }

        var now = NormalizeUtc(utcNow ?? DateTime.UtcNow);
        // An expiry date that has passed allows read-only opening, whatever the failure code says.
        if (license.ExpiresOnUtc is { } expiresOnUtc && NormalizeUtc(expiresOnUtc) <= now)
            return true;

        // The failure code is parsed case-insensitively. The message text is consulted only when
        // the code does not parse.
        return Enum.TryParse<WellaliaOnlineLicenseFailureReason>(validation.FailureCode, true, out var reason)
            ? reason is WellaliaOnlineLicenseFailureReason.LicenseExpired
                or WellaliaOnlineLicenseFailureReason.LicenseRevoked
                or WellaliaOnlineLicenseFailureReason.NotFound
            : validation.Message?.Contains("expired", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static string Normalize(string? value)
        => (value ?? string.Empty).Trim().ToUpperInvariant();

    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
}
