/*
 * Records when the last successful online license check happened, in an encrypted state file, and
 * decides from it whether another check is due or still inside its grace period. It also decides
 * whether a license that failed validation may still open the local workspace, and it talks to the
 * licensing server over HTTP. ValidateAsync and ValidateWindowAsync read back what
 * MarkSucceededAsync wrote, so both must be given the same path, shared secret and identity
 * values. The HTTP client returns failure records for network faults and server errors, so only
 * the caller's own cancellation escapes as an exception. Release and cloud-backup transfers stream
 * in 80 KiB chunks and report progress.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Wellalia.Licensing;

/// <summary>
/// MarkSucceededAsync writes this record encrypted. The identity fields hold already-normalized
/// text (letters and digits only, uppercased), and LicenseId is null when it normalizes to empty.
/// </summary>
public sealed record WellaliaOnlineCheckState(
    DateTime LastSuccessfulCheckUtc,
    string? ProductCode,
    string? MachineCode,
    string? LicenseKey,
    string? LicenseId);

/// <summary>
/// IsCurrent is true only when the policy is off or the next check is not yet due.
/// NextRequiredCheckUtc is the due time, or the evaluation time itself when a check is needed at
/// once.
/// </summary>
public sealed record WellaliaOnlineCheckResult(
    bool IsCurrent,
    string? Message,
    WellaliaOnlineCheckState? State,
    DateTime? NextRequiredCheckUtc)
{
    /// <summary>
    /// This is true while the check is current, or overdue but not past GraceDeadlineUtc. It is
    /// false whenever the state is missing, unreadable, for another license, or rolled back.
    /// </summary>
    public bool IsWithinGrace { get; init; }

    public DateTime? GraceDeadlineUtc { get; init; }

    /// <summary>
    /// Only the clock-rollback branch of ValidateWindowAsync sets this to false.
    /// </summary>
    public bool IsClockValid { get; init; } = true;
}

public static class WellaliaOnlineCheckStore
{
    /// <summary>
    /// Day-based wrapper. An intervalDays of zero or less switches the policy off and returns a
    /// current result without touching the file. A negative graceDays is clamped to zero. For
    /// example, intervalDays 7 and graceDays 3 become a 7-day interval with a 3-day grace window.
    /// </summary>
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

    /// <summary>
    /// The checks run in order: policy off, then missing file, unreadable state, identity mismatch
    /// and clock rollback, then overdue and finally current. Each failure before the overdue test
    /// returns no grace and a due time of now, so the caller must check online immediately.
    /// </summary>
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

        // A Local or Unspecified time is converted with ToUniversalTime, so an Unspecified value
        // passed as utcNow is read as local time.
        var now = NormalizeUtc(utcNow ?? DateTime.UtcNow);
        var normalizedGrace = grace < TimeSpan.Zero ? TimeSpan.Zero : grace;
        // This is how far the stored check time may lie ahead of now before it counts as a clock
        // rollback. Without it, small clock corrections would lock the license; it defaults to
        // five minutes.
        var clockTolerance = futureClockTolerance ?? TimeSpan.FromMinutes(5);
        // A missing path or file means no online check has ever succeeded here, so one is required
        // right away.
        if (string.IsNullOrWhiteSpace(statePath) || !File.Exists(statePath))
        {
            return new WellaliaOnlineCheckResult(false, "Online license check is required.", null, now)
            {
                IsWithinGrace = false,
                GraceDeadlineUtc = now
            };
        }

        WellaliaOnlineCheckState? state;
        try
        {
            // The file is decrypted with the same shared secret MarkSucceededAsync used. A wrong
            // secret, a tampered file or bad content all land in the catch below. Cancellation is
            // excluded from that catch so it still propagates.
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

        // A state written for another product, machine or license does not count. This stops one
        // license's recent check from covering another.
        if (!Matches(state, productCode, machineCode, licenseKey, licenseId))
        {
            return new WellaliaOnlineCheckResult(false, "Online license check is required for this license.", state, now)
            {
                IsWithinGrace = false,
                GraceDeadlineUtc = now
            };
        }

        // The time is normalized again because the deserialized value may not be marked as UTC.
        var previousCheck = NormalizeUtc(state.LastSuccessfulCheckUtc);
        // For example, with a last check at 12:00, a clock reading 11:50 and a 5-minute tolerance,
        // 12:00 is later than 11:55, so the clock is treated as rolled back.
        if (previousCheck > now.Add(clockTolerance))
        {
            return new WellaliaOnlineCheckResult(false, "System clock rollback was detected for the online license state.", state, now)
            {
                IsWithinGrace = false,
                GraceDeadlineUtc = now,
                IsClockValid = false
            };
        }

        // Example: with a last check on day 0, a 7-day interval and 3 days of grace, the check is
        // due on day 7 and grace ends on day 10. On day 8 the result is overdue but within grace.
        // On day 11 it is overdue and outside grace.
        var dueAt = previousCheck.Add(interval);
        var graceDeadline = dueAt.Add(normalizedGrace);
        // The comparison is strict, so at exactly dueAt the check is still current.
        if (now > dueAt)
        {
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

    /// <summary>
    /// Call this after the server confirms the license. It overwrites the state with the given
    /// check time, or the current time, and the identity values ValidateWindowAsync will later
    /// compare against.
    /// </summary>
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
        // When both key and id normalize to empty, nothing is written. A success with no license
        // identity therefore never creates or replaces a state file.
        if (string.IsNullOrWhiteSpace(normalizedLicenseKey) && string.IsNullOrWhiteSpace(normalizedLicenseId))
            return;

        // The key is stored even when it is empty, but an empty id is stored as null. Matches
        // normalizes both, so null and empty compare the same.
        var state = new WellaliaOnlineCheckState(
            NormalizeUtc(checkedOnUtc ?? DateTime.UtcNow),
            Normalize(productCode),
            Normalize(machineCode),
            normalizedLicenseKey,
            string.IsNullOrWhiteSpace(normalizedLicenseId) ? null : normalizedLicenseId);

        // GetFullPath resolves a relative statePath against the current directory before its
        // folder is created.
        var directory = Path.GetDirectoryName(Path.GetFullPath(statePath));
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var protectedBytes = WellaliaEncryptedFileCodec.Protect(state, sharedSecret);
        // The whole file is replaced on each success. No earlier check time is kept.
        await File.WriteAllBytesAsync(statePath, protectedBytes, cancellationToken);
    }

    /// <summary>
    /// The product and machine must match exactly after normalization, and two empty values count
    /// as a match. The caller must pass at least a key or an id. Each one passed must equal the
    /// stored value, and one left empty is not compared. For example, a stored "AB12" matches a
    /// caller's "ab-12".
    /// </summary>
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
        var hasIdentity = !string.IsNullOrWhiteSpace(normalizedLicenseKey) || !string.IsNullOrWhiteSpace(normalizedLicenseId);
        var matchesKey = string.IsNullOrWhiteSpace(normalizedLicenseKey)
            || string.Equals(Normalize(state.LicenseKey), normalizedLicenseKey, StringComparison.Ordinal);
        var matchesId = string.IsNullOrWhiteSpace(normalizedLicenseId)
            || string.Equals(Normalize(state.LicenseId), normalizedLicenseId, StringComparison.Ordinal);
        return hasIdentity && matchesKey && matchesId;
    }

    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();

    /// <summary>
    /// Drops every character that is not a letter or digit and uppercases the rest, so "ab-12 cd"
    /// becomes "AB12CD" and null becomes "".
    /// </summary>
    private static string Normalize(string? value)
        => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}

/// <summary>
/// Decides whether a license that failed validation still qualifies for the read-only local
/// workspace.
/// </summary>
public static class WellaliaReadOnlyLicensePolicy
{
    /// <summary>
    /// A passing validation returns false, so only a failed license bound to this product and
    /// machine can qualify. It qualifies when its own expiry is past, or when the failure code says
    /// Expired, Revoked or NotFound. When the code does not parse, a message containing "expired"
    /// also qualifies.
    /// </summary>
    public static bool CanOpenLocalWorkspace(
        WellaliaLicenseValidationResult validation,
        string? productCode,
        string? machineCode,
        DateTime? utcNow = null)
    {
        var license = validation.License;
        if (validation.IsValid
            || license is null
            || !string.Equals(Normalize(license.ProductCode), Normalize(productCode), StringComparison.Ordinal)
            || !string.Equals(Normalize(license.MachineCode), Normalize(machineCode), StringComparison.Ordinal))
        {
            return false;
        }

        var now = NormalizeUtc(utcNow ?? DateTime.UtcNow);
        // An expiry exactly equal to now already counts as expired.
        if (license.ExpiresOnUtc is { } expiresOnUtc && NormalizeUtc(expiresOnUtc) <= now)
            return true;

        // The failure code is parsed case-insensitively, and a null code simply fails to parse and
        // falls back to the message test.
        return Enum.TryParse<WellaliaOnlineLicenseFailureReason>(validation.FailureCode, true, out var reason)
            ? reason is WellaliaOnlineLicenseFailureReason.Expired
                or WellaliaOnlineLicenseFailureReason.Revoked
                or WellaliaOnlineLicenseFailureReason.NotFound
            : validation.Message?.Contains("expired", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Unlike the store's Normalize, this only trims and uppercases and keeps punctuation. Here
    /// "ab-12" and "AB12" do not match.
    /// </summary>
    private static string Normalize(string? value)
        => (value ?? string.Empty).Trim().ToUpperInvariant();

    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
}

/// <summary>
/// HTTP client of the licensing server. Each call posts its request record as JSON in web casing
/// to a path relative to the activation endpoint and reads back the matching response record. A
/// network failure, a timeout or an unusable reply is returned as a failure record worded for
/// WellaliaOnlineFailureClassifier; only the caller's own cancellation is thrown.
/// </summary>
public sealed class WellaliaOnlineActivationClient
{
    /// <summary>
    /// Every path the licensing server answers, resolved against the activation endpoint, so with
    /// ".../api/licensing/activate" the status check goes to ".../api/licensing/status". All are
    /// POST with a JSON body except Health, a GET.
    /// </summary>
    private static class Paths
    {
        public const string Activate = "activate";
        public const string Status = "status";
        public const string DeviceSessionExchange = "device-session/exchange";
        public const string TrialSignup = "account/trial";
        public const string SignIn = "account/signin";
        public const string SignUp = "account/signup";
        public const string VerifyEmail = "account/verify-email";
        public const string PasswordReset = "account/password-reset";
        public const string PasswordResetConfirm = "account/password-reset/confirm";
        public const string AdminRecovery = "admin-recovery";
        public const string AdminRecoveryApply = "admin-recovery/apply";
        public const string ReleaseCheck = "releases/check";
        public const string ReleaseEvent = "releases/event";
        public const string Health = "health";
        public const string CloudBackupEntitlement = "cloud-backup/entitlement";
        public const string CloudBackupPrepare = "cloud-backup/prepare";
        public const string CloudBackupComplete = "cloud-backup/complete";
        public const string CloudBackupList = "cloud-backup/list";
        public const string CloudBackupDownload = "cloud-backup/download";
        public const string CloudBackupDelete = "cloud-backup/delete";
    }

    /// <summary>
    /// Web defaults write camelCase property names and read names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// This client is used when none is injected. It has a 30-second timeout, which surfaces as
    /// TaskCanceledException and is treated as a timeout when the caller has not cancelled.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// All failure records share this one empty metadata dictionary.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoMetadata = new Dictionary<string, string>();
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The endpoint is stored as given. An injected HttpClient keeps its own timeout and handlers.
    /// </summary>
    public WellaliaOnlineActivationClient(HttpClient? httpClient, Uri activationEndpoint)
    {
        _httpClient = httpClient ?? SharedHttpClient;
        ActivationEndpoint = activationEndpoint;
    }

    /// <summary>
    /// The reserved ".invalid" domain never resolves, so without a configured endpoint every call
    /// fails as unreachable.
    /// </summary>
    public static Uri DefaultActivationEndpoint { get; } = new("https://licensing.invalid/api/licensing/activate");

    public Uri ActivationEndpoint { get; }

    public Task<WellaliaOnlineActivationResponse> ActivateAsync(WellaliaOnlineActivationRequest request, CancellationToken cancellationToken)
        => PostAsync(Paths.Activate, request, message => new WellaliaOnlineActivationResponse(false, message, null, null, null, null, NoMetadata), cancellationToken);

    /// <summary>
    /// The failure record echoes the request's license key, so the caller can still tell which
    /// license the failed check was about.
    /// </summary>
    public Task<WellaliaOnlineLicenseStatusResponse> CheckStatusAsync(WellaliaOnlineLicenseStatusRequest request, CancellationToken cancellationToken)
        => PostAsync(Paths.Status, request, message => new WellaliaOnlineLicenseStatusResponse(false, message, request.LicenseKey, null, NoMetadata), cancellationToken);

    public Task<WellaliaDeviceSessionExchangeResponse> ExchangeDeviceSessionAsync(WellaliaDeviceSessionExchangeRequest request, CancellationToken cancellationToken)
        => PostAsync(Paths.DeviceSessionExchange, request, message => new WellaliaDeviceSessionExchangeResponse(false, message, null, null), cancellationToken);

    public Task<WellaliaAppTrialSignupResponse> RequestAppTrialSignupAsync(WellaliaAppTrialSignupRequest request, CancellationToken cancellationToken)
        => PostAsync(Paths.TrialSignup, request, message => new WellaliaAppTrialSignupResponse(false, message, null, null, false, false, null, NoMetadata), cancellationToken);

    public Task<WellaliaAppAccountAuthResponse> SignInAppAccountAsync(WellaliaAppAccountSigninRequest request, CancellationToken cancellationToken)
        => PostAsync(Paths.SignIn, request, AuthFailure, cancellationToken);

    public Task<WellaliaAppAccountAuthResponse> SignUpAppAccountAsync(WellaliaAppAccountSignupRequest request, CancellationToken cancellationToken)
        => PostAsync(Paths.SignUp, request, AuthFailure, cancellationToken);

    public Task<WellaliaAppAccountAuthResponse> VerifyAppAccountEmailAsync(WellaliaAppEmailVerificationRequest request, CancellationToken cancellationToken)
        => PostAsync(Paths.VerifyEmail, request, AuthFailure, cancellationToken);

    public Task<WellaliaAppPasswordResetResponse> RequestAppPasswordResetAsync(WellaliaAppPasswordResetRequest request, CancellationToken cancellationToken)
        => PostAsync(Paths.PasswordReset, request, PasswordResetFailure, cancellationToken);

    public Task<WellaliaAppPasswordResetResponse> ConfirmAppPasswordResetAsync(WellaliaAppPasswordResetConfirmRequest request, CancellationToken cancellationToken)
        => PostAsync(Paths.PasswordResetConfirm, request, PasswordResetFailure, cancellationToken);

    /// <summary>
    /// The request record has no language, so it travels in the query string.
    /// </summary>
    public Task<WellaliaAppAdminRecoveryResponse> RequestAppAdminRecoveryAsync(WellaliaAppAdminRecoveryRequest request, CancellationToken cancellationToken, string language)
        => PostAsync(
            Paths.AdminRecovery + "?language=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(language) ? "en" : language.Trim()),
            request,
            message => new WellaliaAppAdminRecoveryResponse(false, message, string.Empty, string.Empty),
            cancellationToken);

    public Task<WellaliaAppAdminRecoveryApplyResponse> ApplyAppAdminRecoveryAsync(WellaliaAppAdminRecoveryApplyRequest request, CancellationToken cancellationToken)
        => PostAsync(Paths.AdminRecoveryApply, request, message => new WellaliaAppAdminRecoveryApplyResponse(false, message, null, string.Empty), cancellationToken);

    public Task<WellaliaReleaseCheckResponse> CheckForUpdateAsync(WellaliaReleaseCheckRequest request, CancellationToken cancellationToken)
        => PostAsync(Paths.ReleaseCheck, request, message => new WellaliaReleaseCheckResponse(false, message, null, NoMetadata), cancellationToken);

    public Task<WellaliaReleaseEventResponse> ReportReleaseEventAsync(WellaliaReleaseEventRequest request, CancellationToken cancellationToken)
        => PostAsync(Paths.ReleaseEvent, request, message => new WellaliaReleaseEventResponse(false, message), cancellationToken);

    /// <summary>
    /// Any non-2xx reply counts as unavailable, as does a transport failure. Only the caller's
    /// cancellation throws.
    /// </summary>
    public async Task<bool> IsServerAvailableAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.GetAsync(new Uri(ActivationEndpoint, Paths.Health), cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the manifest (SHA-256 shape, and its signature when a key is given), streams the file
    /// to a partial file beside the destination, and moves it into place only once its SHA-256
    /// equals the manifest's. A relative DownloadUrl resolves against the activation endpoint.
    /// </summary>
    public async Task<WellaliaReleaseDownloadResult> DownloadReleaseAsync(
        WellaliaReleaseManifest release,
        string destinationFilePath,
        IProgress<WellaliaReleaseDownloadProgress>? progress,
        CancellationToken cancellationToken,
        string? manifestPublicKeyPem)
    {
        // Without a well-formed hash, the download could not be verified, so it is refused before
        // any network traffic.
        if (release is null || !WellaliaReleaseManifestSigner.HasValidSha256(release.Sha256))
        {
            return DownloadFailure("The update manifest has no valid SHA-256.");
        }

        if (!string.IsNullOrWhiteSpace(manifestPublicKeyPem) && !WellaliaReleaseManifestSigner.Verify(release, manifestPublicKeyPem))
        {
            return DownloadFailure("The update manifest signature is invalid.");
        }

        // An absolute DownloadUrl is used as is. A relative one replaces the last segment of the
        // activation endpoint.
        if (!Uri.TryCreate(ActivationEndpoint, release.DownloadUrl, out var downloadUri))
        {
            return DownloadFailure("The update manifest has no valid download address.");
        }

        // Any directory part of the manifest's file name is stripped. The name is used only as a
        // label in progress reports.
        var fileName = Path.GetFileName(release.FileName ?? string.Empty);
        var fullPath = Path.GetFullPath(destinationFilePath);
        // Bytes go to this side file first, so the destination is only ever replaced by a
        // complete, verified file.
        var partialPath = fullPath + ".part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // Headers-only completion streams the body instead of buffering the whole update in
            // memory.
            using var response = await _httpClient.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return DownloadFailure(Describe(response.StatusCode));
            }

            // The total comes from Content-Length, otherwise from a positive manifest FileSize,
            // otherwise it is null. Progress then carries an unknown total.
            var total = response.Content.Headers.ContentLength ?? (release.FileSize > 0 ? release.FileSize : null);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(partialPath))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // The hash is fed exactly the bytes written, so the digest describes the file
                    // on disk.
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    progress?.Report(new WellaliaReleaseDownloadProgress("Download", received, total, fileName));
                }
            }

            progress?.Report(new WellaliaReleaseDownloadProgress("Verify", received, total, fileName));
            // The digest is lowercase hex and is compared case-insensitively with the trimmed
            // manifest value, so an uppercase manifest hash also matches.
            var sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (!string.Equals(sha256, release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return new WellaliaReleaseDownloadResult(false, "The downloaded update does not match the SHA-256 of its manifest.", null, sha256);
            }

            // An existing file at the destination is overwritten.
            File.Move(partialPath, fullPath, overwrite: true);
            return new WellaliaReleaseDownloadResult(true, "The update was downloaded and verified.", fullPath, sha256);
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            return DownloadFailure(DescribeTransportFailure(exception));
        }
        finally
        {
            // This runs on every exit, so a hash mismatch, a transport failure or a cancellation
            // leaves no partial file behind. After a successful move the partial path no longer
            // exists.
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }
        }
    }

    /// <summary>
    /// The cloud-backup calls carry the device-session token as a bearer credential.
    /// </summary>
    public Task<WellaliaCloudBackupEntitlementResponse> GetCloudBackupEntitlementAsync(WellaliaCloudBackupEntitlementRequest request, string deviceSessionToken, CancellationToken cancellationToken)
        => PostAsync(Paths.CloudBackupEntitlement, request, message => new WellaliaCloudBackupEntitlementResponse(false, message, WellaliaCloudBackupEntitlementStatuses.Unavailable, false, false, false, null, 0, 0, 0), cancellationToken, deviceSessionToken);

    public Task<WellaliaCloudBackupPrepareResponse> PrepareCloudBackupAsync(WellaliaCloudBackupPrepareRequest request, string deviceSessionToken, CancellationToken cancellationToken)
        => PostAsync(Paths.CloudBackupPrepare, request, message => new WellaliaCloudBackupPrepareResponse(false, message, string.Empty, string.Empty, string.Empty, null, 0), cancellationToken, deviceSessionToken);

    public Task<WellaliaCloudBackupCompleteResponse> CompleteCloudBackupAsync(WellaliaCloudBackupCompleteRequest request, string deviceSessionToken, CancellationToken cancellationToken)
        => PostAsync(Paths.CloudBackupComplete, request, message => new WellaliaCloudBackupCompleteResponse(false, message, null), cancellationToken, deviceSessionToken);

    public Task<WellaliaCloudBackupListResponse> ListCloudBackupsAsync(WellaliaCloudBackupListRequest request, string deviceSessionToken, CancellationToken cancellationToken)
        => PostAsync(Paths.CloudBackupList, request, message => new WellaliaCloudBackupListResponse(false, message, [], 0), cancellationToken, deviceSessionToken);

    public Task<WellaliaCloudBackupDownloadResponse> RequestCloudBackupDownloadAsync(WellaliaCloudBackupDownloadRequest request, string deviceSessionToken, CancellationToken cancellationToken)
        => PostAsync(Paths.CloudBackupDownload, request, message => new WellaliaCloudBackupDownloadResponse(false, message, string.Empty, string.Empty, string.Empty, 0, null, null), cancellationToken, deviceSessionToken);

    public Task<WellaliaCloudBackupDeleteResponse> DeleteCloudBackupAsync(WellaliaCloudBackupDeleteRequest request, string deviceSessionToken, CancellationToken cancellationToken)
        => PostAsync(Paths.CloudBackupDelete, request, message => new WellaliaCloudBackupDeleteResponse(false, message), cancellationToken, deviceSessionToken);

    /// <summary>
    /// PUTs the file to the address the prepare call gave; a relative address resolves against the
    /// activation endpoint.
    /// </summary>
    public async Task<WellaliaCloudTransferResult> UploadCloudBackupAsync(
        string uploadUrl,
        string sourceFilePath,
        IProgress<WellaliaCloudTransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A relative upload address resolves the same way as release download addresses.
        if (!Uri.TryCreate(ActivationEndpoint, uploadUrl, out var uploadUri))
        {
            return new WellaliaCloudTransferResult(false, "The cloud backup has no valid upload address.");
        }

        try
        {
            // The file is opened only when the content is sent, and disposing the response and
            // content ends the transfer.
            using var content = new FileUploadContent(sourceFilePath, progress);
            using var response = await _httpClient.PutAsync(uploadUri, content, cancellationToken);
            return response.IsSuccessStatusCode
                ? new WellaliaCloudTransferResult(true, "The cloud backup was uploaded.", sourceFilePath)
                : new WellaliaCloudTransferResult(false, Describe(response.StatusCode));
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            return new WellaliaCloudTransferResult(false, DescribeTransportFailure(exception));
        }
    }

    /// <summary>
    /// Streams the file at the address the download call gave to the destination path.
    /// </summary>
    public async Task<WellaliaCloudTransferResult> DownloadCloudBackupAsync(
        string downloadUrl,
        string destinationFilePath,
        IProgress<WellaliaCloudTransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(ActivationEndpoint, downloadUrl, out var downloadUri))
        {
            return new WellaliaCloudTransferResult(false, "The cloud backup has no valid download address.");
        }

        try
        {
            using var response = await _httpClient.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new WellaliaCloudTransferResult(false, Describe(response.StatusCode));
            }

            // Content-Length may be absent, in which case progress reports a null total.
            var total = response.Content.Headers.ContentLength;
            long received = 0;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // This writes straight to the destination, creating or truncating it. Unlike the
            // release download, there is no partial file and no hash check.
            await using var target = File.Create(destinationFilePath);
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                progress?.Report(new WellaliaCloudTransferProgress(received, total));
            }

            return new WellaliaCloudTransferResult(true, "The cloud backup was downloaded.", destinationFilePath);
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            return new WellaliaCloudTransferResult(false, DescribeTransportFailure(exception));
        }
    }

    /// <summary>
    /// A reply below 500 that parses as the response record (a success or the server's own denial)
    /// is returned as sent. Server faults, 408 and 429, and replies that do not parse become a
    /// failure worded for the classifier, so the offline-grace logic sees them as transient.
    /// </summary>
    private async Task<TResponse> PostAsync<TRequest, TResponse>(
        string path,
        TRequest request,
        Func<string, TResponse> failure,
        CancellationToken cancellationToken,
        string? bearerToken = null)
        where TResponse : class
    {
        try
        {
            // The path resolves against the endpoint by replacing its last segment. The query
            // string added for admin recovery travels along with it.
            using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(ActivationEndpoint, path)) { Content = JsonContent.Create(request, options: JsonOptions) };
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }

            using var response = await _httpClient.SendAsync(message, cancellationToken);
            // Server faults, 408 and 429 never have their body read. For example, a 503 becomes
            // "temporarily unavailable (HTTP 503)", while a 400 with a parsable body is returned
            // as the server's own answer.
            if (response.StatusCode >= HttpStatusCode.InternalServerError || response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests)
            {
                return failure(Describe(response.StatusCode));
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(body))
            {
                // An empty 404 becomes "refused the request (HTTP 404)". An empty 200 gets its own
                // message.
                return failure(response.IsSuccessStatusCode ? "The licensing server sent an empty response." : Describe(response.StatusCode));
            }

            try
            {
                // A body of JSON null deserializes to null and falls through to the failure below,
                // just like malformed JSON.
                if (JsonSerializer.Deserialize<TResponse>(body, JsonOptions) is { } value)
                {
                    return value;
                }
            }
            catch (JsonException)
            {
            }

            return failure(response.IsSuccessStatusCode ? "The licensing server sent an unreadable response." : Describe(response.StatusCode));
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            return failure(DescribeTransportFailure(exception));
        }
    }

    /// <summary>
    /// The token is checked first, so when the caller has cancelled, even an HttpClient
    /// TaskCanceledException propagates. Exceptions outside the listed types propagate as well.
    /// </summary>
    private static bool IsTransportFailure(Exception exception, CancellationToken cancellationToken)
        => !cancellationToken.IsCancellationRequested
            && exception is HttpRequestException or TaskCanceledException or TimeoutException or IOException;

    /// <summary>
    /// The exception's own text is never passed on: a socket's "Connection refused" would classify
    /// as Refused instead of NetworkUnavailable.
    /// </summary>
    private static string DescribeTransportFailure(Exception exception)
        => exception is TaskCanceledException or TimeoutException
            ? "The licensing server request timed out."
            : "The licensing server could not be reached.";

    /// <summary>
    /// The arms are tested in order, so 504 reads as timed out rather than unavailable. For
    /// example, 502 becomes "temporarily unavailable (HTTP 502)" and 401 becomes "refused the
    /// request (HTTP 401)".
    /// </summary>
    private static string Describe(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.TooManyRequests => "Too many requests were sent to the licensing server.",
        HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => "The licensing server request timed out.",
        >= HttpStatusCode.InternalServerError => $"The licensing server is temporarily unavailable (HTTP {(int)statusCode}).",
        _ => $"The licensing server refused the request (HTTP {(int)statusCode})."
    };

    /// <summary>
    /// These factories build each record's failure shape, with only the message set and every other
    /// field empty, false or zero.
    /// </summary>
    private static WellaliaAppAccountAuthResponse AuthFailure(string message)
        => new(false, message, null, null, null, null, null, false, false, false, false, null, NoMetadata);

    private static WellaliaAppPasswordResetResponse PasswordResetFailure(string message)
        => new(false, message, false, false, null, NoMetadata);

    private static WellaliaReleaseDownloadResult DownloadFailure(string message)
        => new(false, message, null, null);

    /// <summary>
    /// The file as a request body of known length, reporting the bytes sent.
    /// </summary>
    private sealed class FileUploadContent(string path, IProgress<WellaliaCloudTransferProgress>? progress) : HttpContent
    {
        /// <summary>
        /// The overload without a token delegates with CancellationToken.None.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        /// <summary>
        /// The file is opened afresh on each serialization, so every send reads it from the start.
        /// Each progress report carries the file's current length as the total.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            await using var source = File.OpenRead(path);
            var buffer = new byte[81920];
            long sent = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                sent += read;
                progress?.Report(new WellaliaCloudTransferProgress(sent, source.Length));
            }
        }

        /// <summary>
        /// Because the length is known, HttpClient can send a Content-Length header instead of
        /// chunked encoding. The length is read from the file when the header is computed.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = new FileInfo(path).Length;
            return true;
        }
    }
}
