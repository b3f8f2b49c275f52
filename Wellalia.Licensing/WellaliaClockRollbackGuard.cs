/*
 * Detects a system clock that has been set backwards for a license by keeping an encrypted record
 * of the latest time seen for each product, machine and license. ValidateAndUpdateAsync checks the
 * current time against the license issue date and against the stored time, allowing a tolerance
 * for each. If both checks pass, it writes the later of the two times back to the record.
 * MarkOnlineAuthorityAsync overwrites the record with the given time and does no checks. Reads and
 * writes go through WellaliaEncryptedFileCodec with the shared secret, so every caller must pass
 * the same secret to read the record back.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Wellalia.Licensing;

public sealed record WellaliaClockGuardState(
    DateTime LastSeenUtc,
    string ProductCode,
    string MachineCode,
    string LicenseId);

public sealed record WellaliaClockGuardResult(
    bool IsValid,
    string Message,
    WellaliaClockGuardState? State);

public static class WellaliaClockRollbackGuard
{
    /// <summary>
    /// Allowance for the clock running behind the issue date or the stored time, used when no
    /// tolerance is passed.
    /// </summary>
    static readonly TimeSpan DefaultTolerance = TimeSpan.FromHours(6);

    public static async Task<WellaliaClockGuardResult> ValidateAndUpdateAsync(
        string statePath,
        WellaliaLicensePayload license,
        string machineCode,
        string sharedSecret,
        DateTime? utcNow = null,
        TimeSpan? rollbackTolerance = null,
        CancellationToken cancellationToken = default)
    {
        if (license is null)
        {
            return Failed("License payload is invalid.");
        }

        var now = NormalizeUtc(utcNow ?? DateTime.UtcNow);
        var tolerance = rollbackTolerance ?? DefaultTolerance;
        var normalizedMachine = Normalize(machineCode);
        var normalizedProduct = Normalize(license.ProductCode);
        var normalizedLicense = Normalize(license.LicenseId);

        var issuedUtc = NormalizeUtc(license.IssuedOnUtc);
        // Example: issued at 12:00 UTC, now 05:00, tolerance 6 hours gives 11:00 < 12:00, so this
        // fails; now 07:00 passes.
        if (now.Add(tolerance) < issuedUtc)
        {
            return Failed("System clock is behind the license issue date.");
        }

        WellaliaClockGuardState? previous;
        try
        {
            previous = await ReadStateAsync(statePath, sharedSecret, cancellationToken);
        }
        catch (InvalidOperationException)
        {
            return Failed("Clock protection state could not be verified.");
        }

        // A record for a different product, machine or license is ignored and then overwritten
        // below.
        if (previous is not null && AppliesToLicense(previous, normalizedProduct, normalizedMachine, normalizedLicense))
        {
            var previousUtc = NormalizeUtc(previous.LastSeenUtc);
            // Example: stored 10:00, now 03:00, tolerance 6 hours gives 09:00 < 10:00, so a
            // rollback is reported, the old state is returned and nothing is written.
            if (now.Add(tolerance) < previousUtc)
            {
                return new WellaliaClockGuardResult(
                    false,
                    "System clock rollback was detected.",
                    previous);
            }

            // Within tolerance but earlier than the stored time, the stored time is kept so the
            // record never moves backwards; stored 10:00 and now 08:00 writes 10:00.
            if (now < previousUtc)
            {
                now = previousUtc;
            }
        }

        var updatedState = new WellaliaClockGuardState(
            now,
            normalizedProduct,
            normalizedMachine,
            normalizedLicense);
        await WriteStateAsync(statePath, updatedState, sharedSecret, cancellationToken);
        return new WellaliaClockGuardResult(true, "Clock state is valid.", updatedState);
    }

    /// <summary>
    /// Stores the given or current time as-is, even if it is earlier than the stored time.
    /// </summary>
    public static async Task MarkOnlineAuthorityAsync(
        string statePath,
        WellaliaLicensePayload license,
        string machineCode,
        string sharedSecret,
        DateTime? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        var state = new WellaliaClockGuardState(
            NormalizeUtc(utcNow ?? DateTime.UtcNow),
            Normalize(license.ProductCode),
            Normalize(machineCode),
            Normalize(license.LicenseId));
        await WriteStateAsync(statePath, state, sharedSecret, cancellationToken);
    }

    static bool AppliesToLicense(
        WellaliaClockGuardState state,
        string productCode,
        string machineCode,
        string licenseId)
    {
        // Stored fields are normalized again, so records holding unnormalized values still match.
        return string.Equals(Normalize(state.ProductCode), productCode, StringComparison.Ordinal)
            && string.Equals(Normalize(state.MachineCode), machineCode, StringComparison.Ordinal)
            && string.Equals(Normalize(state.LicenseId), licenseId, StringComparison.Ordinal);
    }

    static async Task<WellaliaClockGuardState?> ReadStateAsync(
        string statePath,
        string sharedSecret,
        CancellationToken cancellationToken)
    {
        // No file means no earlier record, so validation proceeds as on first use.
        if (!File.Exists(statePath))
        {
            return null;
        }

        try
        {
            var encrypted = await File.ReadAllBytesAsync(statePath, cancellationToken);
            return WellaliaEncryptedFileCodec.Unprotect<WellaliaClockGuardState>(encrypted, sharedSecret);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Read errors become a single exception type, which ValidateAndUpdateAsync turns into
            // a failed result; cancellation is not wrapped.
            throw new InvalidOperationException("Clock protection state could not be verified.", ex);
        }
    }

    static async Task WriteStateAsync(
        string statePath,
        WellaliaClockGuardState state,
        string sharedSecret,
        CancellationToken cancellationToken)
    {
        // Resolving the full path lets a relative path yield a parent directory to create; the
        // write then replaces any existing file.
        var directory = Path.GetDirectoryName(Path.GetFullPath(statePath));
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var encrypted = WellaliaEncryptedFileCodec.Protect(state, sharedSecret);
        await File.WriteAllBytesAsync(statePath, encrypted, cancellationToken);
    }

    static DateTime NormalizeUtc(DateTime value)
    {
        // Local and Unspecified kinds both go through ToUniversalTime, which treats Unspecified as
        // local time.
        return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
    }

    static string Normalize(string? value)
    {
        // Example: " ab-12 " becomes "AB12"; null becomes an empty string.
        return new string((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    static WellaliaClockGuardResult Failed(string message) => new(false, message, null);
}
