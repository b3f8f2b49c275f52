/*
 * Keeps and checks this machine's locally installed license, and routes online activation, account
 * sign-in, device sessions and update calls through one online activation client. Validation reads
 * a JSON record from LicensePath. It then checks either a signed license file or, when allowed, a
 * legacy short activation key, applies clock-rollback protection, and enforces online policy. That
 * last step may call the server, cache a durable block, or rewrite the record with a refreshed
 * signed license. Install paths write the record through a temporary file, then reset
 * device-session, block, clock and online-check state as each one needs. Two one-slot semaphores
 * serialize validation and device-session state: the session gate may be taken while the
 * validation gate is held, but never the other way round.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Wellalia.Licensing;

public sealed partial class WellaliaLocalLicenseService : IWellaliaActivationService
{
    /// <summary>
    /// Read only when the options give no endpoint, and used only if its value parses as an
    /// absolute URI.
    /// </summary>
    private const string OnlineEndpointEnvironmentVariable = "WELLALIA_LICENSE_ACTIVATION_URL";
    /// <summary>
    /// Only a trimmed value of "1" or "true" (any case) lets a plain-http localhost endpoint
    /// through NormalizeAndEnforceSecureEndpoint.
    /// </summary>
    private const string AllowLocalEndpointEnvironmentVariable = "WELLALIA_ALLOW_LOCAL_SERVER";
    /// <summary>
    /// Copied into the payload that ValidateActivationKey builds for Trial keys. The grace of 0 is
    /// passed on after Math.Max(0, …), so it stays 0.
    /// </summary>
    private const int TrialOnlineCheckIntervalDays = 3;
    private const int TrialOnlineCheckGraceDays = 0;
    /// <summary>
    /// Only its port and path are used, to rewrite an allowed http localhost endpoint; its host is
    /// not used.
    /// </summary>
    private static readonly Uri DebugActivationEndpoint = new("http://localhost:5088/api/licensing/activate");
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. This one instance
    /// writes the license record and reads both the record and imported license files, so the
    /// formats stay consistent.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly WellaliaLocalLicenseOptions _options;
    private readonly WellaliaOnlineActivationClient _onlineClient;
    /// <summary>
    /// Optional. When null, the device session lives only in _deviceSession for the lifetime of
    /// this instance.
    /// </summary>
    private readonly IWellaliaDeviceSessionStore? _deviceSessionStore;
    /// <summary>
    /// In-memory copy of the device session, loaded lazily from the store and read or written only
    /// while _deviceSessionGate is held.
    /// </summary>
    private WellaliaDeviceSession? _deviceSession;
    /// <summary>
    /// Held for a whole validation, including any server status call and rewrite of the license
    /// record, so concurrent callers never run overlapping checks.
    /// </summary>
    private readonly SemaphoreSlim _validationGate = new(1, 1);
    /// <summary>
    /// Not reentrant: a method holding it must not call ClearDeviceSessionAsync or
    /// CaptureDeviceSessionAsync, since both wait on it again.
    /// </summary>
    private readonly SemaphoreSlim _deviceSessionGate = new(1, 1);

    public WellaliaLocalLicenseService(
        WellaliaLocalLicenseOptions options,
        WellaliaOnlineActivationClient? onlineClient = null,
        IWellaliaDeviceSessionStore? deviceSessionStore = null)
    {
        // All state paths and the machine code are resolved once here, and every later call uses
        // these values.
        _options = options;
        LicensePath = options.ResolveLicensePath();
        OnlineCheckStatePath = options.ResolveOnlineCheckStatePath();
        LicenseBlockStatePath = options.ResolveLicenseBlockStatePath();
        ClockGuardStatePath = options.ResolveClockGuardStatePath();
        // Every product/machine comparison, request and state-store call in this instance uses
        // this single value.
        MachineCode = WellaliaMachineCode.Current();
        // An injected client keeps its own endpoint. Otherwise the endpoint comes from the
        // options, then the environment variable, then the client's default.
        _onlineClient = onlineClient ?? new WellaliaOnlineActivationClient(
            null,
            ResolveOnlineActivationEndpoint(options.OnlineActivationEndpoint));
        _deviceSessionStore = deviceSessionStore;
    }

    public string MachineCode { get; }

    public string LicensePath { get; }

    public string ProductCode => _options.Product.ProductCode;

    public string ProductName => _options.Product.ProductName;

    public string AppVersion => _options.AppVersion;

    /// <summary>
    /// Reflects the client actually in use, so it can differ from the options when a client was
    /// injected.
    /// </summary>
    public Uri OnlineActivationEndpoint => _onlineClient.ActivationEndpoint;

    /// <summary>
    /// The three state files below sit beside the license record and are all deleted by
    /// UninstallLicenseAsync; the block file is also deleted after each successful online install
    /// or refresh.
    /// </summary>
    private string OnlineCheckStatePath { get; }

    private string LicenseBlockStatePath { get; }

    private string ClockGuardStatePath { get; }

    /// <summary>
    /// Reaches the server only when a cached block, an invalid result or a stale check window calls
    /// for it.
    /// </summary>
    public Task<WellaliaLicenseValidationResult> ValidateCurrentLicenseAsync(CancellationToken cancellationToken = default)
    {
        return ValidateCurrentLicenseCoreAsync(forceOnlineCheck: false, statusContext: "CachedValidation", cancellationToken);
    }

    /// <summary>
    /// The forced status call applies only to online-managed signed licenses. Short keys and other
    /// licenses behave exactly as in ValidateCurrentLicenseAsync.
    /// </summary>
    public Task<WellaliaLicenseValidationResult> RefreshCurrentLicenseStatusAsync(CancellationToken cancellationToken = default)
    {
        return ValidateCurrentLicenseCoreAsync(forceOnlineCheck: true, statusContext: "ExplicitRefresh", cancellationToken);
    }

    /// <summary>
    /// Returns a cached token with more than 30 seconds left; otherwise it exchanges the stored
    /// device credential for a new one. Null means no token could be had. An invalid license still
    /// gets a token when a cached block with reason NotFound or Revoked allows a restore-only
    /// session.
    /// </summary>
    public async Task<string?> GetDeviceSessionTokenAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        // The validation finishes and releases _validationGate before the session gate is taken
        // below, which keeps the lock order one-way.
        var validation = await ValidateCurrentLicenseAsync(cancellationToken);
        var activationKey = await ReadInstalledActivationKeyAsync(cancellationToken);
        // With no license or no installed key, any stored session belongs to nothing, so it is
        // cleared rather than left for reuse.
        if (validation.License is null || string.IsNullOrWhiteSpace(activationKey))
        {
            await ClearDeviceSessionAsync(cancellationToken);
            return null;
        }

        // For an invalid license, only the restore-only case continues. Other failures return null
        // and leave the stored session untouched.
        if (!validation.IsValid && !await CanObtainRestoreOnlyDeviceSessionAsync(
                validation.License,
                activationKey,
                cancellationToken))
        {
            return null;
        }

        await _deviceSessionGate.WaitAsync(cancellationToken);
        try
        {
            // The store is read only while the in-memory copy is null, so after any clear the next
            // call reloads from the store.
            _deviceSession ??= _deviceSessionStore is null
                ? null
                : await _deviceSessionStore.LoadAsync(cancellationToken);
            var session = _deviceSession;
            // A session for another product, machine, license id or key hash is dropped from both
            // memory and the store. The session gate is already held, so the store is cleared
            // inline rather than through ClearDeviceSessionAsync.
            if (session is null || !DeviceSessionMatches(session, validation.License, activationKey))
            {
                _deviceSession = null;
                if (_deviceSessionStore is not null)
                {
                    await _deviceSessionStore.ClearAsync(cancellationToken);
                }
                return null;
            }

            // Keeps a 30-second margin: a token with 20 seconds left is treated as expired and
            // exchanged. A token with no expiry is always exchanged.
            if (!forceRefresh
                && !string.IsNullOrWhiteSpace(session.Token)
                && session.ExpiresOnUtc is { } knownExpiry
                && NormalizeUtc(knownExpiry) > DateTime.UtcNow.AddSeconds(30))
            {
                return session.Token;
            }

            // With no credential there is nothing to exchange. The session is kept as it is, so
            // HasStoredDeviceCredentialAsync can still clear it.
            if (string.IsNullOrWhiteSpace(session.DeviceCredential))
            {
                return null;
            }

            // Each exchange carries the current UTC time and a fresh nonce.
            var exchange = await _onlineClient.ExchangeDeviceSessionAsync(
                new WellaliaDeviceSessionExchangeRequest(
                    _options.Product.ProductCode,
                    activationKey,
                    MachineCode,
                    session.DeviceCredential,
                    DateTime.UtcNow,
                    Guid.NewGuid().ToString("N")),
                cancellationToken);
            // Any of these counts as a failed exchange: not issued, blank token, missing expiry,
            // or an expiry within the same 30-second margin.
            if (!exchange.IsIssued
                || string.IsNullOrWhiteSpace(exchange.DeviceSessionToken)
                || exchange.ExpiresOnUtc is not { } rawTokenExpiry
                || NormalizeUtc(rawTokenExpiry) <= DateTime.UtcNow.AddSeconds(30))
            {
                // Only messages that IsPermanentDeviceCredentialFailure recognizes drop the
                // credential. Other failures, such as network errors, keep it for a later retry.
                if (IsPermanentDeviceCredentialFailure(exchange.Message))
                {
                    _deviceSession = null;
                    if (_deviceSessionStore is not null)
                    {
                        await _deviceSessionStore.ClearAsync(cancellationToken);
                    }
                }
                return null;
            }

            // The record copy keeps the identity fields and credential and replaces only the token
            // and its normalized expiry.
            var refreshed = session with
            {
                Token = exchange.DeviceSessionToken,
                ExpiresOnUtc = NormalizeUtc(rawTokenExpiry)
            };
            _deviceSession = refreshed;
            if (_deviceSessionStore is not null)
            {
                await _deviceSessionStore.SaveAsync(refreshed, cancellationToken);
            }
            return refreshed.Token;
        }
        finally
        {
            // Released in finally, so an exception from the store or the client does not leave the
            // gate held.
            _deviceSessionGate.Release();
        }
    }

    /// <summary>
    /// Returns true only when a license and key are installed and a matching session with a
    /// credential exists. The license does not have to be valid. A stored session that fails any
    /// check is cleared as a side effect.
    /// </summary>
    public async Task<bool> HasStoredDeviceCredentialAsync(CancellationToken cancellationToken = default)
    {
        var validation = await ValidateCurrentLicenseAsync(cancellationToken);
        var activationKey = await ReadInstalledActivationKeyAsync(cancellationToken);
        // Unlike GetDeviceSessionTokenAsync, nothing is cleared here when the license or key is
        // missing.
        if (validation.License is null || string.IsNullOrWhiteSpace(activationKey))
        {
            return false;
        }

        await _deviceSessionGate.WaitAsync(cancellationToken);
        try
        {
            _deviceSession ??= _deviceSessionStore is null
                ? null
                : await _deviceSessionStore.LoadAsync(cancellationToken);
            var session = _deviceSession;
            // Unlike the token path, a missing credential also clears the session here.
            if (session is null
                || !DeviceSessionMatches(session, validation.License, activationKey)
                || string.IsNullOrWhiteSpace(session.DeviceCredential))
            {
                _deviceSession = null;
                if (_deviceSessionStore is not null)
                {
                    await _deviceSessionStore.ClearAsync(cancellationToken);
                }
                return false;
            }

            return true;
        }
        finally
        {
            _deviceSessionGate.Release();
        }
    }

    /// <summary>
    /// Checks run in this order. A missing file gives LicenseMissing, and an unreadable record
    /// gives LicenseInvalid. A signed file plus a public key takes the signed path. Otherwise a
    /// legacy short key is decoded when the options allow it.
    /// </summary>
    private async Task<WellaliaLicenseValidationResult> ValidateCurrentLicenseCoreAsync(
        bool forceOnlineCheck,
        string statusContext,
        CancellationToken cancellationToken)
    {
        await _validationGate.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(LicensePath))
            {
                // Returned before anything else, with no state files touched.
                return Failed("LicenseMissing");
            }

            var json = await File.ReadAllTextAsync(LicensePath, cancellationToken);
            // Malformed JSON throws and ends in the catch below as LicenseInvalid. A JSON null
            // literal gives null here.
            var installed = JsonSerializer.Deserialize<InstalledLocalLicense>(json, JsonOptions);
            if (installed is null)
            {
                return Failed("LicenseInvalid");
            }

            // The signed path needs both a license file and a public key. Without a key, a record
            // holding a license file falls through to the short-key branch and its ActivationKey.
            if (installed.LicenseFile is not null && !string.IsNullOrWhiteSpace(_options.PublicKeyPem))
            {
                var signedResult = WellaliaSignedLicenseValidator.Validate(
                    installed.LicenseFile,
                    _options.PublicKeyPem,
                    _options.Product,
                    MachineCode);
                // Results for another product or machine, and failures other than expiry or clock,
                // are returned as they are, with no clock or online step.
                if (!IsTrustedForThisInstallation(signedResult))
                {
                    return signedResult;
                }

                // An expired or clock-failed result also gets here. License is non-null because
                // IsTrustedForThisInstallation returned false for a null license.
                if (!HasValidManagementProvenance(signedResult.License!, installed.ActivationKey))
                {
                    return new WellaliaLicenseValidationResult(
                        false,
                        "License management provenance is missing or invalid. Reconnect this device or import a signed offline grant.",
                        signedResult.License);
                }
                // The clock check runs first, so a rollback failure makes the result invalid,
                // which then forces a server check below.
                signedResult = await ApplyClockProtectionAsync(signedResult, cancellationToken);

                // Any invalid result, such as expiry or clock, forces a status call so the server
                // can supply a refreshed license.
                return await EnforceOnlinePolicyAsync(
                    signedResult,
                    installed.ActivationKey,
                    forceOnlineCheck || !signedResult.IsValid,
                    statusContext,
                    cancellationToken);
            }

            if (string.IsNullOrWhiteSpace(installed.ActivationKey))
            {
                return Failed("LicenseInvalid");
            }

            // A record holding only a key is refused when legacy keys are disabled, even if it was
            // installed earlier.
            if (!_options.AllowLegacyShortActivationKeys)
            {
                return Failed("Legacy offline activation keys are disabled. Use online activation or a signed license file.");
            }

            // The key is decoded again on every validation. The payload it yields carries
            // IssuedOnUtc equal to the current time.
            var shortResult = ValidateActivationKey(installed.ActivationKey);
            shortResult = await ApplyClockProtectionAsync(shortResult, cancellationToken);
            return await EnforceOfflineActivationKeyPolicyAsync(shortResult, installed.ActivationKey, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates. Every other exception, including those from the client and
            // stores, becomes LicenseInvalid below.
            throw;
        }
        catch
        {
            return Failed("LicenseInvalid");
        }
        finally
        {
            // Released in finally on every path, including the early returns above.
            _validationGate.Release();
        }
    }

    /// <summary>
    /// Validation runs before anything is written, so a failing key leaves the existing record
    /// untouched. The record stores the trimmed key, and the session is cleared because any stored
    /// session belonged to the previous installation.
    /// </summary>
    public async Task<WellaliaLicenseValidationResult> InstallActivationKeyAsync(string activationKey, CancellationToken cancellationToken = default)
    {
        if (!_options.AllowLegacyShortActivationKeys)
        {
            return Failed("Legacy offline activation keys are disabled. Use online activation or a signed license file.");
        }

        var result = ValidateActivationKey(activationKey);
        if (!result.IsValid)
        {
            return result;
        }

        var installed = new InstalledLocalLicense(activationKey.Trim(), DateTime.UtcNow, null);
        await PersistInstalledLicenseAsync(installed, cancellationToken);
        await ClearDeviceSessionAsync(cancellationToken);
        // The key is non-blank here, so a successful check is always recorded. This starts a Trial
        // key's online window from install time.
        await MarkOnlineCheckSucceededAsync(result.License!, activationKey, cancellationToken);
        return result;
    }

    /// <summary>
    /// Imports a signed file that carries no activation key. Only an OfflineGrant is accepted, and
    /// it is stored with an empty key.
    /// </summary>
    public async Task<WellaliaLicenseValidationResult> InstallLicenseFileAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return Failed("License file was not found.");
        }

        if (string.IsNullOrWhiteSpace(_options.PublicKeyPem))
        {
            return Failed("Product public signing key is missing.");
        }

        WellaliaSignedLicenseFile? licenseFile;
        try
        {
            // Read and parse errors are reported as one message; the exception is not rethrown.
            var json = await File.ReadAllTextAsync(sourcePath, cancellationToken);
            licenseFile = JsonSerializer.Deserialize<WellaliaSignedLicenseFile>(json, JsonOptions);
        }
        catch
        {
            return Failed("License file could not be read.");
        }

        var result = WellaliaSignedLicenseValidator.Validate(licenseFile, _options.PublicKeyPem, _options.Product, MachineCode);
        if (!result.IsValid)
        {
            return result;
        }

        // With an empty key, HasValidManagementProvenance rejects every mode except OfflineGrant.
        // Anything else would fail at its next validation, so it is refused here.
        if (!string.Equals(result.License?.ManagementMode, "OfflineGrant", StringComparison.OrdinalIgnoreCase))
        {
            return new WellaliaLicenseValidationResult(
                false,
                "Only a server-signed offline grant can be imported without an activation key.",
                result.License);
        }

        // The empty key passed here is what the record will hold, so this block lookup uses the
        // same inputs as later validations of this grant.
        var cachedBlock = await ValidateCachedServerBlockAsync(string.Empty, result.License!, cancellationToken);
        if (cachedBlock.IsBlocked)
        {
            return new WellaliaLicenseValidationResult(
                false,
                cachedBlock.Message,
                result.License);
        }

        // Clock protection runs before persisting, so a grant refused by the rollback guard is
        // never installed.
        result = await ApplyClockProtectionAsync(result, cancellationToken);
        if (!result.IsValid)
        {
            return result;
        }

        var installed = new InstalledLocalLicense(string.Empty, DateTime.UtcNow, licenseFile);
        await PersistInstalledLicenseAsync(installed, cancellationToken);
        await ClearDeviceSessionAsync(cancellationToken);
        // With an empty key, a check is recorded only when the grant has RequireOnlineCheck set.
        await MarkOnlineCheckSucceededAsync(result.License!, string.Empty, cancellationToken);
        return result;
    }

    /// <summary>
    /// A signed license file in the response is preferred. Failing that, a serial key is installed
    /// through the legacy key path; with neither, activation fails.
    /// </summary>
    public async Task<WellaliaLicenseValidationResult> ActivateOnlineAsync(string activationKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(activationKey))
        {
            return Failed("LicenseKeyRequired");
        }

        // The key is trimmed in the request; a blank key was already rejected above.
        var request = new WellaliaOnlineActivationRequest(
            ProductCode: _options.Product.ProductCode,
            ProductName: _options.Product.ProductName,
            AppVersion: _options.AppVersion,
            MachineCode: MachineCode,
            LicenseKey: activationKey.Trim(),
            RequestedOnUtc: DateTime.UtcNow,
            Nonce: Guid.NewGuid().ToString("N"),
            Metadata: new Dictionary<string, string>
            {
                ["activationMode"] = "online",
                ["os"] = Environment.OSVersion.VersionString
            });

        var response = await _onlineClient.ActivateAsync(request, cancellationToken);
        if (!response.IsActivated)
        {
            // The server's message is passed through when present.
            return Failed(string.IsNullOrWhiteSpace(response.Message) ? "LicenseInvalid" : response.Message);
        }

        if (response.LicenseFile is not null)
        {
            if (string.IsNullOrWhiteSpace(_options.PublicKeyPem))
            {
                return Failed("Product public signing key is missing.");
            }

            var result = WellaliaSignedLicenseValidator.Validate(response.LicenseFile, _options.PublicKeyPem, _options.Product, MachineCode);
            if (!result.IsValid)
            {
                return result;
            }

            // A non-blank key has already been checked, so a license with a blank ManagementMode
            // also passes IsOnlineManagedLicense here; OfflineGrant does not.
            if (result.License is null || !IsOnlineManagedLicense(result.License, activationKey))
            {
                return Failed("Online activation returned a license without online-managed provenance.");
            }

            var managedInstalled = new InstalledLocalLicense(activationKey.Trim(), DateTime.UtcNow, response.LicenseFile);
            await PersistInstalledLicenseAsync(managedInstalled, cancellationToken);
            // Order after persisting: the old device session is cleared, any cached block is
            // removed, the clock guard is marked from server authority, and a successful check is
            // recorded.
            await ClearDeviceSessionAsync(cancellationToken);
            await ClearCachedServerBlockAsync(activationKey, result.License, cancellationToken);
            await MarkClockFromOnlineAuthorityAsync(result.License, cancellationToken);
            await MarkOnlineCheckSucceededAsync(result.License, activationKey, cancellationToken);
            return result;
        }

        if (!string.IsNullOrWhiteSpace(response.SerialKey))
        {
            // Goes through InstallActivationKeyAsync, so AllowLegacyShortActivationKeys still
            // applies and the serial key must decode for this machine.
            return await InstallActivationKeyAsync(response.SerialKey, cancellationToken);
        }

        return Failed("Online activation returned no installable license.");
    }

    /// <summary>
    /// Shared by sign-in, sign-up and email verification. An unauthenticated response passes the
    /// verification flag, OTP lifetime and failure code through so the caller can ask for a code.
    /// Restore-only responses take their own install path.
    /// </summary>
    private async Task<WellaliaLicenseValidationResult> InstallAccountAuthResponseAsync(
        WellaliaAppAccountAuthResponse response,
        CancellationToken cancellationToken)
    {
        if (!response.IsAuthenticated)
        {
            return new WellaliaLicenseValidationResult(
                false,
                string.IsNullOrWhiteSpace(response.Message) ? "LicenseInvalid" : response.Message,
                null,
                response.RequiresEmailVerification,
                response.OtpExpiresInSeconds,
                false,
                response.FailureCode);
        }

        if (IsRestoreOnlyAccountResponse(response.Metadata))
        {
            return await InstallRestoreOnlyAccountResponseAsync(response, cancellationToken);
        }

        // A normal response must carry both a signed file and the key it belongs to.
        if (response.LicenseFile is null || string.IsNullOrWhiteSpace(response.LicenseKey))
        {
            return Failed("No license was returned for this account.");
        }

        if (string.IsNullOrWhiteSpace(_options.PublicKeyPem))
        {
            return Failed("Product public signing key is missing.");
        }

        var result = WellaliaSignedLicenseValidator.Validate(response.LicenseFile, _options.PublicKeyPem, _options.Product, MachineCode);
        if (!result.IsValid)
        {
            return result;
        }

        if (result.License is null || !IsOnlineManagedLicense(result.License, response.LicenseKey))
        {
            return Failed("Account sign-in returned a license without online-managed provenance.");
        }

        // Unless the server's metadata says replaceLocalLicense, a valid online-managed license
        // already installed under another id or key blocks this install. The request's
        // allowLicenseReplacement flag alone does not skip this check.
        if (!IsExplicitLicenseReplacement(response.Metadata)
            && await WouldReplaceActiveOnlineLicenseAsync(result.License, response.LicenseKey, cancellationToken))
        {
            return new WellaliaLicenseValidationResult(
                false,
                "This portal account belongs to a different active license. Sign in with the account linked to this installation.",
                result.License);
        }

        // Unlike ActivateOnlineAsync, the session is not cleared first: CaptureDeviceSessionAsync
        // replaces it from the response metadata, or clears it when no credential is present.
        var installed = new InstalledLocalLicense(response.LicenseKey.Trim(), DateTime.UtcNow, response.LicenseFile);
        await PersistInstalledLicenseAsync(installed, cancellationToken);
        await ClearCachedServerBlockAsync(response.LicenseKey, result.License, cancellationToken);
        await MarkClockFromOnlineAuthorityAsync(result.License, cancellationToken);
        await MarkOnlineCheckSucceededAsync(result.License, response.LicenseKey, cancellationToken);
        await CaptureDeviceSessionAsync(response.Metadata, result.License, response.LicenseKey, cancellationToken);
        return result;
    }

    /// <summary>
    /// Only sends the signup request and returns the reply; nothing local changes. The password is
    /// sent untrimmed while the other text fields are trimmed, and a blank language becomes "en".
    /// </summary>
    public Task<WellaliaAppTrialSignupResponse> RequestTrialAccountAsync(
        string fullName,
        string email,
        string password,
        string phone,
        string country,
        string language,
        CancellationToken cancellationToken = default)
    {
        var request = new WellaliaAppTrialSignupRequest(
            ProductCode: _options.Product.ProductCode,
            ProductName: _options.Product.ProductName,
            AppVersion: _options.AppVersion,
            MachineCode: MachineCode,
            FullName: fullName.Trim(),
            Email: email.Trim(),
            Password: password,
            Phone: phone.Trim(),
            Country: country.Trim(),
            Language: string.IsNullOrWhiteSpace(language) ? "en" : language.Trim(),
            RequestedOnUtc: DateTime.UtcNow,
            Nonce: Guid.NewGuid().ToString("N"),
            Metadata: new Dictionary<string, string>
            {
                ["source"] = "desktop-activation",
                ["os"] = Environment.OSVersion.VersionString
            });

        return _onlineClient.RequestAppTrialSignupAsync(request, cancellationToken);
    }

    /// <summary>
    /// Convenience overload that never asks the server to allow license replacement.
    /// </summary>
    public Task<WellaliaLicenseValidationResult> SignInAccountAsync(
        string email,
        string password,
        string language,
        CancellationToken cancellationToken = default)
    {
        return SignInAccountAsync(email, password, language, allowLicenseReplacement: false, cancellationToken);
    }

    /// <summary>
    /// Sends the installed key, if any, as localLicenseKey, so the request tells the server which
    /// key this installation holds.
    /// </summary>
    public async Task<WellaliaLicenseValidationResult> SignInAccountAsync(
        string email,
        string password,
        string language,
        bool allowLicenseReplacement,
        CancellationToken cancellationToken = default)
    {
        var metadata = new Dictionary<string, string>
        {
            ["source"] = "desktop-account-signin",
            ["os"] = Environment.OSVersion.VersionString
        };
        var localActivationKey = await ReadInstalledActivationKeyAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(localActivationKey))
        {
            metadata["localLicenseKey"] = localActivationKey.Trim();
        }
        // Only asks the server. Local replacement still depends on IsExplicitLicenseReplacement
        // reading the server's reply.
        if (allowLicenseReplacement)
        {
            metadata["allowLicenseReplacement"] = "true";
        }

        var request = new WellaliaAppAccountSigninRequest(
            ProductCode: _options.Product.ProductCode,
            ProductName: _options.Product.ProductName,
            AppVersion: _options.AppVersion,
            MachineCode: MachineCode,
            Email: email.Trim(),
            Password: password,
            Language: string.IsNullOrWhiteSpace(language) ? "en" : language.Trim(),
            RequestedOnUtc: DateTime.UtcNow,
            Nonce: Guid.NewGuid().ToString("N"),
            Metadata: metadata);

        var response = await _onlineClient.SignInAppAccountAsync(request, cancellationToken);
        return await InstallAccountAuthResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// Only a value that bool.TryParse reads as true counts. The lookup uses the dictionary's own
    /// comparer, unlike TryGetMetadata, which scans case-insensitively.
    /// </summary>
    private static bool IsExplicitLicenseReplacement(IReadOnlyDictionary<string, string>? metadata)
    {
        return metadata is not null
            && metadata.TryGetValue("replaceLocalLicense", out var value)
            && bool.TryParse(value, out var parsed)
            && parsed;
    }

    /// <summary>
    /// Builds the signup request like RequestTrialAccountAsync, but the reply goes through the same
    /// install flow as sign-in. No local key is sent.
    /// </summary>
    public async Task<WellaliaLicenseValidationResult> SignUpAccountAsync(
        string fullName,
        string email,
        string password,
        string phone,
        string country,
        string language,
        CancellationToken cancellationToken = default)
    {
        var request = new WellaliaAppAccountSignupRequest(
            ProductCode: _options.Product.ProductCode,
            ProductName: _options.Product.ProductName,
            AppVersion: _options.AppVersion,
            MachineCode: MachineCode,
            FullName: fullName.Trim(),
            Email: email.Trim(),
            Password: password,
            Phone: phone.Trim(),
            Country: country.Trim(),
            Language: string.IsNullOrWhiteSpace(language) ? "en" : language.Trim(),
            RequestedOnUtc: DateTime.UtcNow,
            Nonce: Guid.NewGuid().ToString("N"),
            Metadata: new Dictionary<string, string>
            {
                ["source"] = "desktop-account-signup",
                ["os"] = Environment.OSVersion.VersionString
            });

        var response = await _onlineClient.SignUpAppAccountAsync(request, cancellationToken);
        return await InstallAccountAuthResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// The email code is trimmed; a successful reply installs the returned license like a sign-in.
    /// </summary>
    public async Task<WellaliaLicenseValidationResult> VerifyAccountEmailAsync(
        string email,
        string password,
        string code,
        string language,
        CancellationToken cancellationToken = default)
    {
        var request = new WellaliaAppEmailVerificationRequest(
            ProductCode: _options.Product.ProductCode,
            ProductName: _options.Product.ProductName,
            AppVersion: _options.AppVersion,
            MachineCode: MachineCode,
            Email: email.Trim(),
            Password: password,
            Code: code.Trim(),
            Language: string.IsNullOrWhiteSpace(language) ? "en" : language.Trim(),
            RequestedOnUtc: DateTime.UtcNow,
            Nonce: Guid.NewGuid().ToString("N"),
            Metadata: new Dictionary<string, string>
            {
                ["source"] = "desktop-account-email-otp",
                ["os"] = Environment.OSVersion.VersionString
            });

        var response = await _onlineClient.VerifyAppAccountEmailAsync(request, cancellationToken);
        return await InstallAccountAuthResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// Sends the reset request without touching any local state; product and machine go in the
    /// metadata.
    /// </summary>
    public Task<WellaliaAppPasswordResetResponse> RequestAccountPasswordResetAsync(
        string email,
        string language,
        CancellationToken cancellationToken = default)
    {
        var request = new WellaliaAppPasswordResetRequest(
            Email: email.Trim(),
            Language: string.IsNullOrWhiteSpace(language) ? "en" : language.Trim(),
            RequestedOnUtc: DateTime.UtcNow,
            Nonce: Guid.NewGuid().ToString("N"),
            Metadata: new Dictionary<string, string>
            {
                ["source"] = "desktop-account-password-reset",
                ["productCode"] = _options.Product.ProductCode,
                ["machineCode"] = MachineCode
            });

        return _onlineClient.RequestAppPasswordResetAsync(request, cancellationToken);
    }

    /// <summary>
    /// The new password is sent untrimmed. Once the server accepts, the local device session is
    /// cleared, so GetDeviceSessionTokenAsync returns null until a new sign-in captures a
    /// credential.
    /// </summary>
    public async Task<WellaliaAppPasswordResetResponse> ConfirmAccountPasswordResetAsync(
        string email,
        string code,
        string newPassword,
        string language,
        CancellationToken cancellationToken = default)
    {
        var request = new WellaliaAppPasswordResetConfirmRequest(
            Email: email.Trim(),
            Code: code.Trim(),
            NewPassword: newPassword,
            Language: string.IsNullOrWhiteSpace(language) ? "en" : language.Trim(),
            RequestedOnUtc: DateTime.UtcNow,
            Nonce: Guid.NewGuid().ToString("N"),
            Metadata: new Dictionary<string, string>
            {
                ["source"] = "desktop-account-password-reset",
                ["productCode"] = _options.Product.ProductCode,
                ["machineCode"] = MachineCode
            });

        var response = await _onlineClient.ConfirmAppPasswordResetAsync(request, cancellationToken);
        if (response.IsAccepted)
        {
            await ClearDeviceSessionAsync(cancellationToken);
        }

        return response;
    }

    /// <summary>
    /// Only checks that a key is installed; the license itself is not validated. ContactEmail is
    /// sent empty, and the language goes to the client separately from the request.
    /// </summary>
    public async Task<WellaliaAppAdminRecoveryResponse> RequestAppAdminRecoveryAsync(
        string appUsername,
        string contactName,
        string reason,
        string language,
        CancellationToken cancellationToken = default)
    {
        var activationKey = await ReadInstalledActivationKeyAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(activationKey))
        {
            return new WellaliaAppAdminRecoveryResponse(
                false,
                "A valid online license is required for administrator recovery.",
                null,
                null,
                null);
        }

        var request = new WellaliaAppAdminRecoveryRequest(
            ProductCode: _options.Product.ProductCode,
            LicenseKey: activationKey,
            MachineCode: MachineCode,
            AppUsername: appUsername.Trim(),
            ContactName: contactName.Trim(),
            ContactEmail: string.Empty,
            Reason: reason.Trim(),
            RequestedOnUtc: DateTime.UtcNow,
            Nonce: Guid.NewGuid().ToString("N"),
            Metadata: new Dictionary<string, string>
            {
                ["source"] = "desktop-local-admin-recovery"
            });

        return await _onlineClient.RequestAppAdminRecoveryAsync(request, cancellationToken, language);
    }

    /// <summary>
    /// Same gate as the request step: any non-blank installed key is sent with the trimmed reset
    /// code.
    /// </summary>
    public async Task<WellaliaAppAdminRecoveryApplyResponse> ApplyAppAdminRecoveryAsync(
        string appUsername,
        string resetCode,
        CancellationToken cancellationToken = default)
    {
        var activationKey = await ReadInstalledActivationKeyAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(activationKey))
        {
            return new WellaliaAppAdminRecoveryApplyResponse(
                false,
                "A valid online license is required for administrator recovery.",
                null,
                null);
        }

        var request = new WellaliaAppAdminRecoveryApplyRequest(
            ProductCode: _options.Product.ProductCode,
            LicenseKey: activationKey,
            MachineCode: MachineCode,
            AppUsername: appUsername.Trim(),
            ResetCode: resetCode.Trim(),
            RequestedOnUtc: DateTime.UtcNow,
            Nonce: Guid.NewGuid().ToString("N"),
            Metadata: new Dictionary<string, string>
            {
                ["source"] = "desktop-local-admin-recovery"
            });

        return await _onlineClient.ApplyAppAdminRecoveryAsync(request, cancellationToken);
    }

    /// <summary>
    /// Reads the record without taking _validationGate. Any read or parse error, a missing file, or
    /// an imported OfflineGrant all give an empty string.
    /// </summary>
    public async Task<string> ReadInstalledActivationKeyAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(LicensePath))
        {
            return string.Empty;
        }

        try
        {
            var json = await File.ReadAllTextAsync(LicensePath, cancellationToken);
            var installed = JsonSerializer.Deserialize<InstalledLocalLicense>(json, JsonOptions);
            return installed?.ActivationKey?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public Task<bool> IsOnlineActivationAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Pure pass-through; availability is decided entirely by the client.
        return _onlineClient.IsServerAvailableAsync(cancellationToken);
    }

    /// <summary>
    /// The yield makes the method asynchronous before any deletion. Delete failures are swallowed
    /// by TryDeleteFile, so a locked file can survive. The device session is cleared last.
    /// </summary>
    public async Task UninstallLicenseAsync(CancellationToken cancellationToken = default)
    {
        await Task.Yield();
        cancellationToken.ThrowIfCancellationRequested();
        TryDeleteFile(LicensePath);
        TryDeleteFile(OnlineCheckStatePath);
        TryDeleteFile(LicenseBlockStatePath);
        TryDeleteFile(ClockGuardStatePath);
        await ClearDeviceSessionAsync(cancellationToken);
    }

    public async Task<WellaliaReleaseCheckResponse> CheckForUpdateAsync(string channel = "Stable", CancellationToken cancellationToken = default)
    {
        // The installed key is sent even when empty, and a blank channel becomes "Stable".
        var activationKey = await ReadInstalledActivationKeyAsync(cancellationToken);
        var request = new WellaliaReleaseCheckRequest(
            ProductCode: _options.Product.ProductCode,
            LicenseKey: activationKey,
            CurrentVersion: _options.AppVersion,
            Channel: string.IsNullOrWhiteSpace(channel) ? "Stable" : channel.Trim(),
            MachineCode: MachineCode,
            RequestedOnUtc: DateTime.UtcNow,
            Nonce: Guid.NewGuid().ToString("N"),
            Metadata: new Dictionary<string, string> { ["source"] = "desktop-license-center" });

        return await _onlineClient.CheckForUpdateAsync(request, cancellationToken);
    }

    public async Task<WellaliaReleaseEventResponse> ReportUpdateEventAsync(
        string eventKind,
        string? targetVersion,
        string? channel,
        string? releaseId,
        long bytes = 0,
        string? message = null,
        CancellationToken cancellationToken = default)
    {
        // Like the update check, the event carries whatever key is installed, which may be empty.
        var activationKey = await ReadInstalledActivationKeyAsync(cancellationToken);
        // CurrentVersion and AppVersion both carry the same configured app version.
        var request = new WellaliaReleaseEventRequest(
            ProductCode: _options.Product.ProductCode,
            LicenseKey: activationKey,
            MachineCode: MachineCode,
            EventKind: eventKind,
            CurrentVersion: _options.AppVersion,
            TargetVersion: targetVersion,
            Channel: channel,
            ReleaseId: releaseId,
            AppVersion: _options.AppVersion,
            Bytes: bytes,
            Message: message,
            CreatedOnUtc: DateTime.UtcNow,
            Nonce: Guid.NewGuid().ToString("N"),
            Metadata: new Dictionary<string, string> { ["source"] = "desktop-license-center" });

        return await _onlineClient.ReportReleaseEventAsync(request, cancellationToken);
    }

    public Task<WellaliaReleaseDownloadResult> DownloadUpdateAsync(
        WellaliaReleaseManifest release,
        string destinationFilePath,
        IProgress<WellaliaReleaseDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string? manifestPublicKeyPem = null)
    {
        // The manifest public key is optional; how it is used is decided by the client.
        return _onlineClient.DownloadReleaseAsync(release, destinationFilePath, progress, cancellationToken, manifestPublicKeyPem);
    }

    /// <summary>
    /// For licenses that are not online-managed, a cached block fails at once, and a valid license
    /// that requires online checks goes to the offline key policy. For online-managed licenses, a
    /// cached block forces a server call. Otherwise the server is called only when forced, invalid
    /// or outside the check window. The result can rewrite the record or cache a block.
    /// </summary>
    private async Task<WellaliaLicenseValidationResult> EnforceOnlinePolicyAsync(
        WellaliaLicenseValidationResult validation,
        string activationKey,
        bool forceOnlineCheck,
        string statusContext,
        CancellationToken cancellationToken)
    {
        var license = validation.License;
        if (license is null)
        {
            return validation;
        }

        // Looked up before the provenance test, so both branches below can use it.
        var cachedBlock = await ValidateCachedServerBlockAsync(activationKey, license, cancellationToken);
        var onlineManaged = IsOnlineManagedLicense(license, activationKey);
        if (cachedBlock.IsBlocked)
        {
            if (!onlineManaged)
            {
                return new WellaliaLicenseValidationResult(
                    false,
                    cachedBlock.Message,
                    license,
                    false,
                    null,
                    false,
                    cachedBlock.State?.Reason.ToString());
            }

            // An online-managed license is not failed from the cache; the server gets a chance to
            // clear the block.
            forceOnlineCheck = true;
        }

        if (!onlineManaged)
        {
            // The forceOnlineCheck flag does not matter on this branch; only the day-based offline
            // window applies.
            return validation.IsValid && license.RequireOnlineCheck
                ? await EnforceOfflineActivationKeyPolicyAsync(validation, activationKey, cancellationToken)
                : validation;
        }

        // At least one minute: an option of 0 or less becomes 1 minute.
        var onlineInterval = TimeSpan.FromMinutes(Math.Max(1, _options.OnlineManagedCheckIntervalMinutes));
        // A license that requires online checks uses its own grace in days. Otherwise the option's
        // minutes apply. Negative values clamp to zero.
        var onlineGrace = license.RequireOnlineCheck
            ? TimeSpan.FromDays(Math.Max(0, license.OnlineCheckGraceDays))
            : TimeSpan.FromMinutes(Math.Max(0, _options.OnlineManagedOfflineGraceMinutes));
        var onlineCheck = await WellaliaOnlineCheckStore.ValidateWindowAsync(
            OnlineCheckStatePath,
            _options.Product.ProductCode,
            MachineCode,
            activationKey,
            license.LicenseId,
            _options.ShortActivationSecret,
            onlineInterval,
            onlineGrace,
            cancellationToken: cancellationToken);

        // Fast path with no server call: not forced, not blocked, locally valid, and the window
        // reports the last check as current.
        if (!forceOnlineCheck && !cachedBlock.IsBlocked && validation.IsValid && onlineCheck.IsCurrent)
        {
            return validation;
        }

        // The key is trimmed, and statusContext records which public method asked.
        var status = await _onlineClient.CheckStatusAsync(
            new WellaliaOnlineLicenseStatusRequest(
                _options.Product.ProductCode,
                _options.AppVersion,
                MachineCode,
                activationKey.Trim(),
                DateTime.UtcNow,
                Guid.NewGuid().ToString("N"),
                new Dictionary<string, string>
                {
                    ["statusContext"] = statusContext,
                    ["activationMode"] = "online-check"
                }),
            cancellationToken);

        if (!status.IsValid)
        {
            // A transient failure while blocked keeps the cached block's message and reason
            // instead of a network-style message.
            if (IsTransientOnlineFailure(status.FailureReason) && cachedBlock.IsBlocked)
            {
                return new WellaliaLicenseValidationResult(
                    false,
                    cachedBlock.Message,
                    license,
                    false,
                    null,
                    false,
                    cachedBlock.State?.Reason.ToString());
            }

            // A transient failure on a locally invalid license returns the local failure, such as
            // expiry, unchanged.
            if (IsTransientOnlineFailure(status.FailureReason) && !validation.IsValid)
            {
                return validation;
            }

            // A transient failure on a valid license still inside its grace keeps the license
            // working offline.
            if (IsTransientOnlineFailure(status.FailureReason) && validation.IsValid && onlineCheck.IsWithinGrace)
            {
                return validation;
            }

            // Denials the block store classes as durable are cached with the server's message and
            // metadata, and the online-check state is deleted. Later validations then see the
            // block and force a server call.
            if (WellaliaLicenseBlockStore.IsDurableServerDenial(status.FailureReason))
            {
                await WellaliaLicenseBlockStore.BlockAsync(
                    LicenseBlockStatePath,
                    _options.Product.ProductCode,
                    MachineCode,
                    activationKey,
                    license.LicenseId,
                    status.FailureReason,
                    string.IsNullOrWhiteSpace(status.Message) ? "This license was blocked by the licensing server." : status.Message,
                    _options.ShortActivationSecret,
                    status.Metadata,
                    cancellationToken: cancellationToken);
                TryDeleteFile(OnlineCheckStatePath);
            }

            // Reasons listed in ShouldClearDeviceSession also drop the stored device credential.
            if (ShouldClearDeviceSession(status.FailureReason))
            {
                await ClearDeviceSessionAsync(cancellationToken);
            }

            var message = string.IsNullOrWhiteSpace(status.Message) ? "Online license check failed." : status.Message;
            // For Expired, the server's expiry replaces the local one on the returned payload
            // only; the installed file is not changed.
            var invalidLicense = status.FailureReason == WellaliaOnlineLicenseFailureReason.Expired
                && status.ExpiresOnUtc is { } onlineExpiry
                ? license with { ExpiresOnUtc = onlineExpiry }
                : license;
            return new WellaliaLicenseValidationResult(
                false,
                message,
                invalidLicense,
                false,
                null,
                false,
                status.FailureReason.ToString());
        }

        // A returned signed file replaces the installed record only after it validates, matches
        // this product and machine, and is online-managed for the same key.
        if (status.LicenseFile is not null && !string.IsNullOrWhiteSpace(_options.PublicKeyPem))
        {
            var refreshed = WellaliaSignedLicenseValidator.Validate(
                status.LicenseFile,
                _options.PublicKeyPem,
                _options.Product,
                MachineCode);
            if (!refreshed.IsValid || !IsTrustedForThisInstallation(refreshed) || refreshed.License is null
                || !IsOnlineManagedLicense(refreshed.License, activationKey))
            {
                return new WellaliaLicenseValidationResult(
                    false,
                    "The licensing server returned an invalid signed license.",
                    validation.License);
            }

            var refreshedInstalled = new InstalledLocalLicense(activationKey.Trim(), DateTime.UtcNow, status.LicenseFile);
            await PersistInstalledLicenseAsync(refreshedInstalled, cancellationToken);
            await ClearCachedServerBlockAsync(activationKey, refreshed.License, cancellationToken);
            await MarkClockFromOnlineAuthorityAsync(refreshed.License, cancellationToken);
            await MarkOnlineCheckSucceededAsync(refreshed.License, activationKey, cancellationToken);
            return refreshed;
        }

        // The server said valid but sent no new file, so a blocked or locally invalid license
        // cannot be revived from the old file.
        if (cachedBlock.IsBlocked || !validation.IsValid)
        {
            return new WellaliaLicenseValidationResult(
                false,
                "A refreshed signed license is required.",
                license);
        }

        // Only a valid, unblocked license reaches here, and its check window is renewed.
        await MarkOnlineCheckSucceededAsync(license, activationKey, cancellationToken);
        return validation;
    }

    /// <summary>
    /// Gates only valid licenses with RequireOnlineCheck, using day-based windows. A Trial short
    /// key, for example, gets an interval of 3 days and a grace of 0. Outside the grace it returns
    /// a generic failure with no license attached.
    /// </summary>
    private async Task<WellaliaLicenseValidationResult> EnforceOfflineActivationKeyPolicyAsync(
        WellaliaLicenseValidationResult validation,
        string activationKey,
        CancellationToken cancellationToken)
    {
        var license = validation.License;
        if (!validation.IsValid || license is null || !license.RequireOnlineCheck)
        {
            return validation;
        }

        var check = await WellaliaOnlineCheckStore.ValidateAsync(
            OnlineCheckStatePath,
            _options.Product.ProductCode,
            MachineCode,
            activationKey,
            license.LicenseId,
            _options.ShortActivationSecret,
            Math.Max(1, license.OnlineCheckIntervalDays),
            Math.Max(0, license.OnlineCheckGraceDays),
            cancellationToken: cancellationToken);

        return check.IsWithinGrace
            ? validation
            : Failed("Online license check is required.");
    }

    /// <summary>
    /// Skipped when there is no license or when IsTrustedForThisInstallation refuses the result;
    /// expired results still pass through the guard. A guard failure keeps the license but replaces
    /// the message with the guard's.
    /// </summary>
    private async Task<WellaliaLicenseValidationResult> ApplyClockProtectionAsync(
        WellaliaLicenseValidationResult validation,
        CancellationToken cancellationToken)
    {
        var license = validation.License;
        if (license is null || !IsTrustedForThisInstallation(validation))
        {
            return validation;
        }

        var clockResult = await WellaliaClockRollbackGuard.ValidateAndUpdateAsync(
            ClockGuardStatePath,
            license,
            MachineCode,
            _options.ShortActivationSecret,
            cancellationToken: cancellationToken);
        return clockResult.IsValid
            ? validation
            : new WellaliaLicenseValidationResult(
                false,
                clockResult.Message,
                license);
    }

    /// <summary>
    /// Product and machine must match after trimming, ignoring case. Beyond that, the result must
    /// be valid or have a message containing "expired" or "clock". Changing validator messages
    /// therefore changes which failures reach the clock and online steps.
    /// </summary>
    private bool IsTrustedForThisInstallation(WellaliaLicenseValidationResult validation)
    {
        if (validation.License is not { } license
            || !string.Equals(license.ProductCode.Trim(), _options.Product.ProductCode.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(license.MachineCode.Trim(), MachineCode.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return validation.IsValid
            || validation.Message.Contains("expired", StringComparison.OrdinalIgnoreCase)
            || validation.Message.Contains("clock", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// OnlineManaged needs a key, OfflineGrant needs nothing, and any other mode, including blank,
    /// needs a key.
    /// </summary>
    private static bool HasValidManagementProvenance(WellaliaLicensePayload license, string activationKey)
    {
        if (string.Equals(license.ManagementMode, "OnlineManaged", StringComparison.OrdinalIgnoreCase))
        {
            return !string.IsNullOrWhiteSpace(activationKey);
        }

        if (string.Equals(license.ManagementMode, "OfflineGrant", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(activationKey);
    }

    /// <summary>
    /// A blank mode with a key also counts as online-managed, while OfflineGrant never does.
    /// </summary>
    private static bool IsOnlineManagedLicense(WellaliaLicensePayload license, string activationKey)
    {
        return string.Equals(license.ManagementMode, "OnlineManaged", StringComparison.OrdinalIgnoreCase)
            || (string.IsNullOrWhiteSpace(license.ManagementMode) && !string.IsNullOrWhiteSpace(activationKey));
    }

    /// <summary>
    /// Passes the license's IssuedOnUtc along with the identity fields; the block store decides how
    /// these are used.
    /// </summary>
    private Task<WellaliaLicenseBlockResult> ValidateCachedServerBlockAsync(
        string activationKey,
        WellaliaLicensePayload license,
        CancellationToken cancellationToken)
    {
        return WellaliaLicenseBlockStore.ValidateAsync(
            LicenseBlockStatePath,
            _options.Product.ProductCode,
            MachineCode,
            activationKey,
            license.LicenseId,
            _options.ShortActivationSecret,
            license.IssuedOnUtc,
            cancellationToken);
    }

    /// <summary>
    /// Removes the block-state file. A failed delete is swallowed by TryDeleteFile, so a leftover
    /// block can still apply at the next validation.
    /// </summary>
    private Task ClearCachedServerBlockAsync(
        string activationKey,
        WellaliaLicensePayload license,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        TryDeleteFile(LicenseBlockStatePath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null license is tolerated and does nothing.
    /// </summary>
    private Task MarkClockFromOnlineAuthorityAsync(WellaliaLicensePayload? license, CancellationToken cancellationToken)
    {
        return license is null
            ? Task.CompletedTask
            : WellaliaClockRollbackGuard.MarkOnlineAuthorityAsync(
                ClockGuardStatePath,
                license,
                MachineCode,
                _options.ShortActivationSecret,
                cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The record is written to a uniquely named hidden temporary file in the same directory and
    /// then moved over the license path. A failure while writing therefore leaves the old record in
    /// place rather than a truncated one.
    /// </summary>
    private async Task PersistInstalledLicenseAsync(InstalledLocalLicense installed, CancellationToken cancellationToken)
    {
        // The null-forgiving operator relies on LicensePath containing a directory part.
        var directory = Path.GetDirectoryName(LicensePath)!;
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(LicensePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(
                temporaryPath,
                JsonSerializer.Serialize(installed, JsonOptions),
                cancellationToken);
            File.Move(temporaryPath, LicensePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone; this only cleans up after a
            // failed write or move.
            TryDeleteFile(temporaryPath);
        }
    }

    /// <summary>
    /// True only when the installed record holds a valid online-managed signed license with a key,
    /// and the incoming license id (ordinal) or key (ignoring case) differs from it. JSON, I/O,
    /// access and cryptographic errors count as no conflict. Cancellation still propagates.
    /// </summary>
    private async Task<bool> WouldReplaceActiveOnlineLicenseAsync(
        WellaliaLicensePayload incomingLicense,
        string incomingActivationKey,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(LicensePath) || string.IsNullOrWhiteSpace(_options.PublicKeyPem))
        {
            return false;
        }

        try
        {
            var json = await File.ReadAllTextAsync(LicensePath, cancellationToken);
            var installed = JsonSerializer.Deserialize<InstalledLocalLicense>(json, JsonOptions);
            if (installed?.LicenseFile is null || string.IsNullOrWhiteSpace(installed.ActivationKey))
            {
                return false;
            }

            var current = WellaliaSignedLicenseValidator.Validate(
                installed.LicenseFile,
                _options.PublicKeyPem,
                _options.Product,
                MachineCode);
            if (!current.IsValid
                || current.License is null
                || !IsOnlineManagedLicense(current.License, installed.ActivationKey))
            {
                return false;
            }

            return !string.Equals(
                    current.License.LicenseId.Trim(),
                    incomingLicense.LicenseId.Trim(),
                    StringComparison.Ordinal)
                || !string.Equals(
                    installed.ActivationKey.Trim(),
                    incomingActivationKey.Trim(),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// With no deviceCredential in the metadata, the session is cleared. Otherwise a new session is
    /// built with upper-cased product and machine codes and only a hash of the key. An expiry
    /// without an offset is read as UTC. An unparsable expiry stays null, so the first token
    /// request will exchange.
    /// </summary>
    private async Task CaptureDeviceSessionAsync(
        IReadOnlyDictionary<string, string>? metadata,
        WellaliaLicensePayload license,
        string activationKey,
        CancellationToken cancellationToken)
    {
        // A key present with a blank value is treated like a missing key.
        if (!TryGetMetadata(metadata, "deviceCredential", out var credential)
            || string.IsNullOrWhiteSpace(credential))
        {
            await ClearDeviceSessionAsync(cancellationToken);
            return;
        }

        TryGetMetadata(metadata, "deviceSessionToken", out var token);
        DateTime? tokenExpiry = null;
        if (TryGetMetadata(metadata, "deviceSessionExpiresOnUtc", out var rawExpiry)
            && DateTimeOffset.TryParse(rawExpiry, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsedExpiry))
        {
            tokenExpiry = parsedExpiry.UtcDateTime;
        }

        var session = new WellaliaDeviceSession(
            _options.Product.ProductCode.Trim().ToUpperInvariant(),
            MachineCode.Trim().ToUpperInvariant(),
            license.LicenseId.Trim(),
            HashLicenseKey(activationKey),
            credential.Trim(),
            string.IsNullOrWhiteSpace(token) ? null : token.Trim(),
            tokenExpiry);
        // The gate is taken only after the session is built, so parsing never holds it.
        await _deviceSessionGate.WaitAsync(cancellationToken);
        try
        {
            _deviceSession = session;
            if (_deviceSessionStore is not null)
            {
                await _deviceSessionStore.SaveAsync(session, cancellationToken);
            }
        }
        finally
        {
            _deviceSessionGate.Release();
        }
    }

    /// <summary>
    /// Must not be called while the session gate is held, since SemaphoreSlim is not reentrant.
    /// GetDeviceSessionTokenAsync and HasStoredDeviceCredentialAsync clear the store inline for
    /// this reason.
    /// </summary>
    private async Task ClearDeviceSessionAsync(CancellationToken cancellationToken)
    {
        await _deviceSessionGate.WaitAsync(cancellationToken);
        try
        {
            _deviceSession = null;
            if (_deviceSessionStore is not null)
            {
                await _deviceSessionStore.ClearAsync(cancellationToken);
            }
        }
        finally
        {
            _deviceSessionGate.Release();
        }
    }

    /// <summary>
    /// Product and machine compare ignoring case, and license id compares ordinally. The key hash
    /// uses a fixed-time comparison of uppercase ASCII hex, and the stored hash is upper-cased
    /// first so lowercase hex still matches. Hashes of different lengths compare unequal.
    /// </summary>
    private bool DeviceSessionMatches(
        WellaliaDeviceSession session,
        WellaliaLicensePayload license,
        string activationKey)
    {
        return string.Equals(session.ProductCode.Trim(), _options.Product.ProductCode.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(session.MachineCode.Trim(), MachineCode.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(session.LicenseId.Trim(), license.LicenseId.Trim(), StringComparison.Ordinal)
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(session.LicenseKeySha256.Trim().ToUpperInvariant()),
                Encoding.ASCII.GetBytes(HashLicenseKey(activationKey)));
    }

    /// <summary>
    /// Linear case-insensitive scan where the first match wins. A null value still returns true,
    /// with an empty string.
    /// </summary>
    private static bool TryGetMetadata(
        IReadOnlyDictionary<string, string>? metadata,
        string key,
        out string value)
    {
        if (metadata is not null)
        {
            foreach (var pair in metadata)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value ?? string.Empty;
                    return true;
                }
            }
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the trimmed, upper-cased key, so " abc-1 " and "ABC-1" give the
    /// same 64-character hash.
    /// </summary>
    private static string HashLicenseKey(string activationKey)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            activationKey.Trim().ToUpperInvariant())));
    }

    /// <summary>
    /// Unspecified kinds are relabelled as UTC without shifting the value; only Local values are
    /// converted.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
    {
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// Substring heuristic on the lower-cased message. Because &amp;&amp; binds tighter than ||,
    /// "credential" counts only alongside invalid, expired, revoked or not found. For example,
    /// "Device credential expired" matches, but "credential missing" does not.
    /// </summary>
    private static bool IsPermanentDeviceCredentialFailure(string? message)
    {
        var normalized = message?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized.Length == 0)
        {
            return false;
        }

        return normalized.Contains("unauthorized", StringComparison.Ordinal)
            || normalized.Contains("password changed", StringComparison.Ordinal)
            || normalized.Contains("account disabled", StringComparison.Ordinal)
            || normalized.Contains("account banned", StringComparison.Ordinal)
            || normalized.Contains("license revoked", StringComparison.Ordinal)
            || normalized.Contains("credential", StringComparison.Ordinal)
                && (normalized.Contains("invalid", StringComparison.Ordinal)
                    || normalized.Contains("expired", StringComparison.Ordinal)
                    || normalized.Contains("revoked", StringComparison.Ordinal)
                    || normalized.Contains("not found", StringComparison.Ordinal));
    }

    /// <summary>
    /// These four reasons never cache a block or clear the session; InvalidResponse is grouped with
    /// network problems.
    /// </summary>
    private static bool IsTransientOnlineFailure(WellaliaOnlineLicenseFailureReason reason)
    {
        return reason is WellaliaOnlineLicenseFailureReason.RateLimited
            or WellaliaOnlineLicenseFailureReason.NetworkUnavailable
            or WellaliaOnlineLicenseFailureReason.Timeout
            or WellaliaOnlineLicenseFailureReason.InvalidResponse;
    }

    /// <summary>
    /// True only when a block is cached with reason NotFound or Revoked; no block or any other
    /// reason gives false.
    /// </summary>
    private async Task<bool> CanObtainRestoreOnlyDeviceSessionAsync(
        WellaliaLicensePayload license,
        string activationKey,
        CancellationToken cancellationToken)
    {
        var blockResult = await WellaliaLicenseBlockStore.ValidateAsync(
            LicenseBlockStatePath,
            _options.Product.ProductCode,
            MachineCode,
            activationKey,
            license.LicenseId,
            _options.ShortActivationSecret,
            license.IssuedOnUtc,
            cancellationToken);
        return blockResult.IsBlocked
            && blockResult.State?.Reason is
                WellaliaOnlineLicenseFailureReason.NotFound
                or WellaliaOnlineLicenseFailureReason.Revoked;
    }

    private static bool IsRestoreOnlyAccountResponse(IReadOnlyDictionary<string, string>? metadata)
    {
        // Same parsing rule as IsExplicitLicenseReplacement, but the key lookup ignores case.
        return TryGetMetadata(metadata, "restoreOnly", out var value)
            && bool.TryParse(value, out var restoreOnly)
            && restoreOnly;
    }

    /// <summary>
    /// Includes Unknown, so an unclassified server failure also drops the device session; transient
    /// reasons are absent.
    /// </summary>
    private static bool ShouldClearDeviceSession(WellaliaOnlineLicenseFailureReason reason)
    {
        return reason is WellaliaOnlineLicenseFailureReason.Banned
            or WellaliaOnlineLicenseFailureReason.Revoked
            or WellaliaOnlineLicenseFailureReason.NotFound
            or WellaliaOnlineLicenseFailureReason.ProductMismatch
            or WellaliaOnlineLicenseFailureReason.MachineNotActivated
            or WellaliaOnlineLicenseFailureReason.Unknown;
    }

    /// <summary>
    /// A blank path is ignored. Only I/O and access errors are swallowed, and others propagate to
    /// the caller.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Skipped only with no license, or when no online check is required and the key is blank. An
    /// OfflineGrant without RequireOnlineCheck and an empty key therefore records nothing.
    /// </summary>
    private Task MarkOnlineCheckSucceededAsync(WellaliaLicensePayload? license, string activationKey, CancellationToken cancellationToken)
    {
        if (license is null || (!license.RequireOnlineCheck && string.IsNullOrWhiteSpace(activationKey)))
        {
            return Task.CompletedTask;
        }

        return WellaliaOnlineCheckStore.MarkSucceededAsync(
            OnlineCheckStatePath,
            _options.Product.ProductCode,
            MachineCode,
            activationKey,
            license.LicenseId,
            _options.ShortActivationSecret,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The codec binds the key to product, machine and secret. The payload gets a machine-derived
    /// license id, IssuedOnUtc set to the current time, one user, no features and a blank
    /// ManagementMode. A Trial edition turns on online checks.
    /// </summary>
    private WellaliaLicenseValidationResult ValidateActivationKey(string activationKey)
    {
        if (string.IsNullOrWhiteSpace(activationKey))
        {
            return Failed("LicenseKeyRequired");
        }

        if (!WellaliaShortLicenseKeyCodec.TryDecode(activationKey, _options.Product, MachineCode, _options.ShortActivationSecret, out var data) || data is null)
        {
            return Failed("LicenseInvalid");
        }

        // An expiry equal to the current time counts as expired. ToUniversalTime treats an
        // Unspecified value as local time.
        if (data.ExpiresOnUtc is { } expiresOn && expiresOn.ToUniversalTime() <= DateTime.UtcNow)
        {
            return Failed("LicenseExpired");
        }

        var isTrial = IsTrialEdition(data.Edition);
        var license = new WellaliaLicensePayload(
            LicenseId: "SHORT-" + MachineCode,
            ProductCode: data.ProductCode,
            CustomerName: string.IsNullOrWhiteSpace(_options.CustomerName) ? _options.Product.ProductName : _options.CustomerName,
            Edition: data.Edition,
            MachineCode: data.MachineCode,
            IssuedOnUtc: DateTime.UtcNow,
            ExpiresOnUtc: data.ExpiresOnUtc,
            MaxUsers: 1,
            Features: Array.Empty<string>(),
            RequireOnlineCheck: isTrial,
            OnlineCheckIntervalDays: isTrial ? TrialOnlineCheckIntervalDays : 0,
            OnlineCheckGraceDays: isTrial ? TrialOnlineCheckGraceDays : 0,
            ManagementMode: string.Empty);

        return new WellaliaLicenseValidationResult(true, "LicenseActivated", license);
    }

    private static bool IsTrialEdition(string edition)
    {
        // A null edition is trimmed through ?. to null and is not Trial.
        return string.Equals(edition?.Trim(), "Trial", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Failed results carry no license, so clock protection and online policy pass them through
    /// untouched.
    /// </summary>
    private static WellaliaLicenseValidationResult Failed(string message)
    {
        return new WellaliaLicenseValidationResult(false, message, null);
    }

    /// <summary>
    /// Options win over the environment variable, and both go through the same scheme and host
    /// rules; with neither, the client default is used.
    /// </summary>
    private static Uri ResolveOnlineActivationEndpoint(Uri? configuredOption)
    {
        if (configuredOption is not null)
        {
            return NormalizeAndEnforceSecureEndpoint(configuredOption);
        }

        if (Uri.TryCreate(Environment.GetEnvironmentVariable(OnlineEndpointEnvironmentVariable), UriKind.Absolute, out var configuredUri))
        {
            return NormalizeAndEnforceSecureEndpoint(configuredUri);
        }

        return WellaliaOnlineActivationClient.DefaultActivationEndpoint;
    }

    private static bool IsLocalDevelopmentEndpointAllowed()
    {
        var value = Environment.GetEnvironmentVariable(AllowLocalEndpointEnvironmentVariable)?.Trim();
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static Uri NormalizeAndEnforceSecureEndpoint(Uri endpoint)
    {
        if (!endpoint.IsAbsoluteUri)
        {
            return WellaliaOnlineActivationClient.DefaultActivationEndpoint;
        }

        if (!IsLocalhost(endpoint))
        {
            return string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                ? endpoint
                : WellaliaOnlineActivationClient.DefaultActivationEndpoint;
        }

        if (string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return endpoint;
        }

        if (!string.Equals(endpoint.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || !IsLocalDevelopmentEndpointAllowed())
        {
            return WellaliaOnlineActivationClient.DefaultActivationEndpoint;
        }

        // The query and fragment are cleared, so nothing from the configured URI survives except
        // the host.
        return new UriBuilder(endpoint)
        {
            Scheme = Uri.UriSchemeHttp,
            Host = endpoint.Host,
            Port = DebugActivationEndpoint.Port,
            Path = DebugActivationEndpoint.AbsolutePath,
            Query = string.Empty,
            Fragment = string.Empty
        }.Uri;
    }

    /// <summary>
    /// Compares the host text exactly against three spellings; other names are not treated as
    /// localhost.
    /// </summary>
    private static bool IsLocalhost(Uri endpoint)
    {
        return endpoint.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || endpoint.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
               || endpoint.Host.Equals("::1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Persisted as JSON at LicensePath. ActivationKey is empty for an imported OfflineGrant, and
    /// LicenseFile is null for a legacy short key.
    /// </summary>
    private sealed record InstalledLocalLicense(
        string ActivationKey,
        DateTime InstalledOnUtc,
        WellaliaSignedLicenseFile? LicenseFile);
}
