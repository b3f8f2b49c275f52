/*
 * Keeps an encrypted local record that the server durably denied a license, so later
 * cached-license checks can refuse it offline. BlockAsync writes the record only for reasons
 * accepted by IsDurableServerDenial. ValidateAsync reads it back and decides whether it still
 * applies, and ClearAsync deletes it when it matches. All three use the file at statePath and a
 * shared secret for the codec, so writing and reading need the same secret.
 */
using System.Security.Cryptography;

namespace Wellalia.Licensing;

/// <summary>Persists durable server license denials encrypted with a shared secret.</summary>
public static class WellaliaLicenseBlockStore
{
    /// <summary>
    /// Returns not blocked only when no file exists. A file that cannot be read or decrypted, or
    /// that was written for another installation, counts as blocked.
    /// </summary>
    public static async Task<WellaliaLicenseBlockResult> ValidateAsync(
        string statePath,
        string productCode,
        string machineCode,
        string licenseKey,
        string licenseId,
        string sharedSecret,
        DateTime? issuedOnUtc = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(statePath) || !File.Exists(statePath))
            return new WellaliaLicenseBlockResult(false, "No server block is cached.", null);

        WellaliaLicenseBlockState state;
        try
        {
            var encrypted = await File.ReadAllBytesAsync(statePath, cancellationToken);
            state = WellaliaEncryptedFileCodec.Unprotect<WellaliaLicenseBlockState>(encrypted, sharedSecret);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Fail closed when a local file is present but cannot be trusted.
            return new WellaliaLicenseBlockResult(true, "License protection state could not be verified.", null);
        }

        // A state for another product, machine or license still blocks, and that state is returned
        // for inspection.
        if (!Matches(state, productCode, machineCode, licenseKey, licenseId))
            return new WellaliaLicenseBlockResult(true, "License protection state does not match this installation.", state);

        // A strictly newer issue time lifts the block: issued 10:00 UTC against a block at 09:00
        // UTC passes, while an equal time keeps it.
        if (issuedOnUtc is { } issuedAt && NormalizeUtc(issuedAt) > NormalizeUtc(state.BlockedOnUtc))
            return new WellaliaLicenseBlockResult(false, "Cached server block was superseded by a newer signed license.", state);

        var message = string.IsNullOrWhiteSpace(state.Message) ? "This license was blocked by the licensing server." : state.Message!;
        return new WellaliaLicenseBlockResult(true, message, state);
    }

    public static async Task BlockAsync(
        string statePath,
        string productCode,
        string machineCode,
        string licenseKey,
        string licenseId,
        WellaliaOnlineLicenseFailureReason reason,
        string? message,
        string sharedSecret,
        IReadOnlyDictionary<string, string>? metadata = null,
        DateTime? blockedOnUtc = null,
        CancellationToken cancellationToken = default)
    {
        // Other failure reasons return without writing anything.
        if (!IsDurableServerDenial(reason))
            return;

        var normalizedKey = Normalize(licenseKey);
        var normalizedId = Normalize(licenseId);
        // If both the key and the id normalize to empty, nothing is stored, so every written state
        // carries at least one identifier.
        if (string.IsNullOrWhiteSpace(normalizedKey) && string.IsNullOrWhiteSpace(normalizedId))
            return;

        // Fields are stored normalized so Matches compares like with like. The metadata is copied
        // with case-insensitive keys.
        var state = new WellaliaLicenseBlockState(
            NormalizeUtc(blockedOnUtc ?? DateTime.UtcNow),
            Normalize(productCode),
            Normalize(machineCode),
            normalizedKey,
            string.IsNullOrWhiteSpace(normalizedId) ? null : normalizedId,
            reason,
            message,
            metadata is null ? null : new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase));

        // Creates the parent folder of the full path before writing.
        var directory = Path.GetDirectoryName(Path.GetFullPath(statePath));
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var encrypted = WellaliaEncryptedFileCodec.Protect(state, sharedSecret);
        // Replaces any earlier file, so only the latest denial is kept per path.
        await File.WriteAllBytesAsync(statePath, encrypted, cancellationToken);
    }

    public static Task ClearAsync(
        string statePath,
        string productCode,
        string machineCode,
        string licenseKey,
        string licenseId,
        string sharedSecret,
        CancellationToken cancellationToken = default)
        => ClearMatchingAsync(statePath, productCode, machineCode, licenseKey, licenseId, sharedSecret, cancellationToken);

    public static bool IsDurableServerDenial(WellaliaOnlineLicenseFailureReason reason)
        => reason is WellaliaOnlineLicenseFailureReason.NotFound
            or WellaliaOnlineLicenseFailureReason.Revoked
            or WellaliaOnlineLicenseFailureReason.Suspended
            or WellaliaOnlineLicenseFailureReason.ProductDisabled
            or WellaliaOnlineLicenseFailureReason.Expired
            or WellaliaOnlineLicenseFailureReason.MachineNotActivated
            or WellaliaOnlineLicenseFailureReason.ProductMismatch
            or WellaliaOnlineLicenseFailureReason.MachineLimitReached;

    /// <summary>
    /// Leaves the file in place when it is missing, cannot be decrypted or belongs to another
    /// installation. A delete that fails with an I/O or access error is ignored, and the file
    /// stays.
    /// </summary>
    private static async Task ClearMatchingAsync(
        string statePath,
        string productCode,
        string machineCode,
        string licenseKey,
        string licenseId,
        string sharedSecret,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(statePath) || !File.Exists(statePath))
            return;

        WellaliaLicenseBlockState state;
        try
        {
            var encrypted = await File.ReadAllBytesAsync(statePath, cancellationToken);
            state = WellaliaEncryptedFileCodec.Unprotect<WellaliaLicenseBlockState>(encrypted, sharedSecret);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return;
        }

        if (!Matches(state, productCode, machineCode, licenseKey, licenseId))
            return;

        try
        {
            File.Delete(statePath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Product and machine must match after normalization. Key and id are each checked only when
    /// supplied, and at least one must be supplied. For example, key "ab-12" with an empty id
    /// matches a stored key "AB12" whatever the stored id is.
    /// </summary>
    private static bool Matches(
        WellaliaLicenseBlockState state,
        string productCode,
        string machineCode,
        string licenseKey,
        string licenseId)
    {
        if (!string.Equals(Normalize(state.ProductCode), Normalize(productCode), StringComparison.Ordinal)
            || !string.Equals(Normalize(state.MachineCode), Normalize(machineCode), StringComparison.Ordinal))
            return false;

        var normalizedKey = Normalize(licenseKey);
        var normalizedId = Normalize(licenseId);
        var hadIdentifier = !string.IsNullOrWhiteSpace(normalizedKey) || !string.IsNullOrWhiteSpace(normalizedId);
        var keyMatches = string.IsNullOrWhiteSpace(normalizedKey)
            || string.Equals(Normalize(state.LicenseKey), normalizedKey, StringComparison.Ordinal);
        var idMatches = string.IsNullOrWhiteSpace(normalizedId)
            || string.Equals(Normalize(state.LicenseId), normalizedId, StringComparison.Ordinal);
        return hadIdentifier && keyMatches && idMatches;
    }

    /// <summary>
    /// Local and Unspecified values are converted with ToUniversalTime, which treats Unspecified as
    /// local time.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so "ab-12 c" becomes "AB12C". Null gives an
    /// empty string.
    /// </summary>
    private static string Normalize(string? value)
        => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
