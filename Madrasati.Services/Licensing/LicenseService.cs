/*
 * Adapts the licensing library's local licence service to the program's own licence interface. It
 * builds the library options from environment settings, forwards activation, account, update and
 * recovery calls, and maps each library result to the program's result types. Validation writes
 * the shared access state as read-only or writable, a successful install makes it writable, and
 * uninstall validates again. The licence, the device session, serial-key temporaries and
 * downloaded updates all live in one folder, resolved once in the constructor.
 */
using System.Text.Json;
using Madrasati.Domain.Licensing;
using Serilog;
using Wellalia.Licensing;

namespace Madrasati.Services.Licensing;

/// <summary>
/// The program's licence service, over the library's WellaliaLocalLicenseService. The product's
/// public signing key, short-key secret and release-manifest key, the customer-portal address and
/// the support contacts are settings (environment variables, like the library's own
/// WELLALIA_LICENSE_ACTIVATION_URL and WELLALIA_ALLOW_LOCAL_SERVER); none is in the repository, so
/// without them no licence validates. Every validation writes the one shared licence access state.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// Names of the environment variables read through Setting. The public key and short-key secret
    /// are read once in the constructor, while the portal, support and manifest-key values are read
    /// on each use.
    /// </summary>
    public const string PublicKeySetting = "WELLALIA_LICENSE_PUBLIC_KEY";
    public const string ShortKeySecretSetting = "WELLALIA_SHORT_KEY_SECRET";
    public const string ReleaseManifestKeySetting = "WELLALIA_RELEASE_MANIFEST_PUBLIC_KEY";
    public const string CustomerPortalUrlSetting = "WELLALIA_CUSTOMER_PORTAL_URL";
    public const string SupportEmailSetting = "WELLALIA_SUPPORT_EMAIL";
    public const string SupportPhoneSetting = "WELLALIA_SUPPORT_PHONE";
    public const string SupportWhatsAppSetting = "WELLALIA_SUPPORT_WHATSAPP";
    public const string SupportWhatsAppUrlSetting = "WELLALIA_SUPPORT_WHATSAPP_URL";
    public const string SupportWebsiteSetting = "WELLALIA_SUPPORT_WEBSITE";

    /// <summary>
    /// Product.KeyPrefix from this profile is used to decode serial keys, and Product.ProductName
    /// is used in update manifests.
    /// </summary>
    private static readonly WellaliaProductProfile Product = new("MADRASATI", "Madrasati", "MDRS");
    /// <summary>
    /// Web defaults write camelCase property names, which is the form the decoded licence file
    /// takes on disk before the library reads it back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly WellaliaLocalLicenseService _licensing;
    private readonly ILicenseAccessStateUpdater _accessState;
    private readonly string _folder;

    public LicenseService(ILicenseAccessStateUpdater accessState)
    {
        _accessState = accessState;
        var options = new WellaliaLocalLicenseOptions(
            Product,
            "Madrasati",
            "license.json",
            Setting(ShortKeySecretSetting),
            AppVersion: typeof(LicenseService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
            PublicKeyPem: Setting(PublicKeySetting));
        // The directory of the resolved licence path becomes the root for every other file this
        // class writes. The null-forgiving operator assumes that path has a directory part.
        _folder = Path.GetDirectoryName(options.ResolveLicensePath())!;
        // The device-session store is the program's own and keeps its data in device-session.bin
        // beside the licence.
        _licensing = new WellaliaLocalLicenseService(
            options,
            deviceSessionStore: new MadrasatiDeviceSessionStore(Path.Combine(_folder, "device-session.bin")));
    }

    public string MachineCode => _licensing.MachineCode;
    public string LicensePath => _licensing.LicensePath;
    public string ProductCode => _licensing.ProductCode;
    /// <summary>
    /// Read from the environment on each access; empty when unset.
    /// </summary>
    public string CustomerPortalUrl => Setting(CustomerPortalUrlSetting);
    public Uri OnlineActivationEndpoint => _licensing.OnlineActivationEndpoint;

    /// <summary>
    /// Built from settings without awaiting anything. The token is not used, and an unset contact
    /// comes back as an empty string.
    /// </summary>
    public Task<SupportContactInfo> GetSupportContactInfoAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new SupportContactInfo(
            ProductCode,
            Setting(SupportEmailSetting),
            Setting(SupportPhoneSetting),
            Setting(SupportWhatsAppSetting),
            Setting(SupportWhatsAppUrlSetting),
            Setting(SupportWebsiteSetting)));

    /// <summary>
    /// The library names its own status context, so statusContext is not passed on. An invalid
    /// licence leaves the data read-only with the library's reason; IsValid stays true only when
    /// the library lets the workspace open read-only.
    /// </summary>
    public async Task<LicenseValidationResult> ValidateCurrentLicenseAsync(string statusContext = "General", bool forceOnlineRefresh = false)
    {
        // forceOnlineRefresh picks the library's refresh path over its local validation, and both
        // results go through the same mapping below.
        var result = forceOnlineRefresh
            ? await _licensing.RefreshCurrentLicenseStatusAsync()
            : await _licensing.ValidateCurrentLicenseAsync();
        // The read-only policy is checked against this program's product code and machine code.
        var readOnly = WellaliaReadOnlyLicensePolicy.CanOpenLocalWorkspace(result, ProductCode, MachineCode);
        // Data turns read-only whenever the library rejects the licence, even when the workspace
        // may still open. A licence the library rejects but the policy opens gives IsValid true
        // and ReadOnly true with writes blocked. One the policy also refuses gives IsValid false.
        // A valid licence clears the stored reason.
        _accessState.Update(!result.IsValid, result.IsValid ? null : result.Message);
        return new LicenseValidationResult(
            result.IsValid || readOnly,
            result.Message,
            await ToPayloadAsync(result.License),
            readOnly,
            OtpExpiresInSeconds: result.OtpExpiresInSeconds);
    }

    public Task<string?> GetDeviceSessionTokenAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
        => _licensing.GetDeviceSessionTokenAsync(forceRefresh, cancellationToken);

    /// <summary>
    /// Only an installed online key can be reconnected; a keyless offline grant never needs it.
    /// </summary>
    public async Task<bool> NeedsSecureAccountReconnectAsync(CancellationToken cancellationToken = default)
        => !string.IsNullOrWhiteSpace(await _licensing.ReadInstalledActivationKeyAsync(cancellationToken))
           && !await _licensing.HasStoredDeviceCredentialAsync(cancellationToken);

    /// <summary>
    /// The result goes through InstalledAsync, so the access state changes only when the install
    /// succeeds.
    /// </summary>
    public async Task<LicenseValidationResult> InstallLicenseAsync(string sourcePath)
        => await InstalledAsync(await _licensing.InstallLicenseFileAsync(sourcePath));

    /// <summary>
    /// A serial key carries a signed licence file and is installed as one; any other key goes to
    /// the library's short-key path.
    /// </summary>
    public async Task<LicenseValidationResult> InstallSerialKeyAsync(string serialKey)
    {
        // The key is decoded with this product's prefix. A key that fails to decode, or decodes to
        // no licence file, goes to the activation-key path instead, and a null key is passed on as
        // an empty string.
        if (!WellaliaSerialKeyCodec.TryDecode(serialKey ?? string.Empty, Product.KeyPrefix, out var licenseFile) || licenseFile is null)
            return await InstalledAsync(await _licensing.InstallActivationKeyAsync(serialKey ?? string.Empty));

        // A fresh GUID keeps two installs from sharing a temporary file. The file exists only so
        // that the library can install it as a licence file.
        var path = Path.Combine(_folder, $"serial-{Guid.NewGuid():N}.json");
        try
        {
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(licenseFile, JsonOptions));
            return await InstalledAsync(await _licensing.InstallLicenseFileAsync(path));
        }
        finally
        {
            // The temporary file is removed whether the install succeeds, fails or throws.
            // File.Delete raises no error for a file that was never created.
            File.Delete(path);
        }
    }

    public Task<bool> IsOnlineActivationAvailableAsync(CancellationToken cancellationToken = default)
        => _licensing.IsOnlineActivationAvailableAsync(cancellationToken);

    /// <summary>
    /// Online activation is mapped through InstalledAsync like a file install.
    /// </summary>
    public async Task<LicenseValidationResult> ActivateOnlineAsync(string licenseKey, CancellationToken cancellationToken = default)
        => await InstalledAsync(await _licensing.ActivateOnlineAsync(licenseKey, cancellationToken));

    /// <summary>
    /// At activation another licence may replace the installed one if the server says so; a
    /// reconnect only pairs this device again with the licence it has.
    /// </summary>
    public async Task<LicenseValidationResult> SignInAccountAsync(string email, string password, string language, CancellationToken cancellationToken = default)
        => await InstalledAsync(await _licensing.SignInAccountAsync(email, password, language, allowLicenseReplacement: true, cancellationToken));

    /// <summary>
    /// A reconnect uses the same library sign-in as activation, with licence replacement turned
    /// off.
    /// </summary>
    public async Task<LicenseValidationResult> ReconnectAccountAsync(string email, string password, string language, CancellationToken cancellationToken = default)
        => await InstalledAsync(await _licensing.SignInAccountAsync(email, password, language, allowLicenseReplacement: false, cancellationToken));

    public async Task<LicenseValidationResult> SignUpAccountAsync(string fullName, string email, string password, string phone, string country, string language, CancellationToken cancellationToken = default)
        => await InstalledAsync(await _licensing.SignUpAccountAsync(fullName, email, password, phone, country, language, cancellationToken));

    /// <summary>
    /// Signing up a new account during a reconnect takes the same path as a first sign-up.
    /// </summary>
    public Task<LicenseValidationResult> ReconnectNewAccountAsync(string fullName, string email, string password, string phone, string country, string language, CancellationToken cancellationToken = default)
        => SignUpAccountAsync(fullName, email, password, phone, country, language, cancellationToken);

    public async Task<LicenseValidationResult> VerifyAccountEmailAsync(string email, string password, string code, string language, CancellationToken cancellationToken = default)
        => await InstalledAsync(await _licensing.VerifyAccountEmailAsync(email, password, code, language, cancellationToken));

    /// <summary>
    /// E-mail verification during a reconnect takes the same path as during activation, so a valid
    /// result also makes the data writable.
    /// </summary>
    public Task<LicenseValidationResult> VerifyReconnectAccountEmailAsync(string email, string password, string code, string language, CancellationToken cancellationToken = default)
        => VerifyAccountEmailAsync(email, password, code, language, cancellationToken);

    /// <summary>
    /// Password resets map through ToResetResult and never touch the access state.
    /// </summary>
    public async Task<AccountPasswordResetResult> RequestAccountPasswordResetAsync(string email, string language, CancellationToken cancellationToken = default)
        => ToResetResult(await _licensing.RequestAccountPasswordResetAsync(email, language, cancellationToken));

    public async Task<AccountPasswordResetResult> ApplyAccountPasswordResetAsync(string email, string code, string newPassword, string language, CancellationToken cancellationToken = default)
        => ToResetResult(await _licensing.ConfirmAccountPasswordResetAsync(email, code, newPassword, language, cancellationToken));

    public async Task<SoftwareUpdateCheckResult> CheckForUpdateAsync(string channel = "Stable", CancellationToken cancellationToken = default)
    {
        // With no release in the response, the update is reported as unavailable whatever the
        // server's flag says. Each release field then becomes null, false, zero or the default
        // date. The release id comes from the metadata entry releaseId, and a missing signature
        // becomes an empty string.
        var response = await _licensing.CheckForUpdateAsync(channel, cancellationToken);
        var release = response.Release;
        return new SoftwareUpdateCheckResult(
            response.UpdateAvailable && release is not null,
            response.Message,
            release?.Version,
            release?.Title,
            release?.ReleaseNotes,
            release?.FileName,
            release?.Channel,
            release?.IsMandatory ?? false,
            release?.PublishedOnUtc ?? default,
            release?.FileSize ?? 0,
            release?.Sha256,
            release?.DownloadUrl,
            response.Metadata?.GetValueOrDefault("releaseId"),
            release?.Signature ?? string.Empty,
            release?.ReleaseNotesEnglish,
            release?.ReleaseNotesFrench,
            release?.ReleaseNotesArabic);
    }

    /// <summary>
    /// The update goes to "updates" in the licence folder; the manifest is checked with the
    /// release-manifest key from settings.
    /// </summary>
    public async Task<SoftwareUpdateDownloadResult> DownloadUpdateAsync(
        SoftwareUpdateCheckResult update,
        IProgress<SoftwareUpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Path.GetFileName drops any directory part of the server's name, so ../x/setup.exe
        // becomes setup.exe and the file lands directly in updates. An empty name, or one ending
        // in a separator, stops here.
        var fileName = Path.GetFileName(update.FileName ?? string.Empty);
        if (fileName.Length == 0)
            return new SoftwareUpdateDownloadResult(false, "The update has no file name.", null, update.Version, null);

        // The manifest is rebuilt from the check result. Missing texts become empty strings and a
        // missing channel becomes Stable.
        var manifest = new WellaliaReleaseManifest(
            ProductCode, Product.ProductName, update.Version ?? string.Empty, update.Channel ?? "Stable", update.Title ?? string.Empty,
            update.ReleaseNotes ?? string.Empty, fileName, update.IsMandatory, update.PublishedOnUtc, update.FileSize,
            update.Sha256 ?? string.Empty, update.DownloadUrl ?? string.Empty, update.ManifestSignature,
            update.ReleaseNotesEnglish, update.ReleaseNotesFrench, update.ReleaseNotesArabic);
        // SyncProgress converts each library progress value and reports it straight away on the
        // reporting thread, unlike Progress<T>, which posts to a captured context.
        var result = await _licensing.DownloadUpdateAsync(
            manifest,
            Path.Combine(_folder, "updates", fileName),
            progress is null ? null : new SyncProgress(p => progress.Report(new SoftwareUpdateDownloadProgress(p.Stage, p.BytesReceived, p.TotalBytes, p.FileName))),
            cancellationToken,
            Setting(ReleaseManifestKeySetting));
        // The version comes from the check result, not from the library's download result.
        return new SoftwareUpdateDownloadResult(result.IsDownloaded, result.Message, result.FilePath, update.Version, result.Sha256);
    }

    /// <summary>
    /// Update events are telemetry: one the server does not accept is logged, not thrown.
    /// </summary>
    public async Task ReportUpdateEventAsync(SoftwareUpdateCheckResult update, string eventKind, string message = "", long bytes = 0, CancellationToken cancellationToken = default)
    {
        // The release id sent is the one taken from metadata at check time.
        var response = await _licensing.ReportUpdateEventAsync(eventKind, update.Version, update.Channel, update.ReleaseId, bytes, message, cancellationToken);
        if (!response.IsAccepted)
            Log.Warning("The update event {EventKind} was not accepted: {Message}", eventKind, response.Message);
    }

    /// <summary>
    /// The library sends no contact e-mail; the contact name and reason go as given.
    /// </summary>
    public async Task<AppAdminRecoveryRequestResult> RequestAppAdminRecoveryAsync(
        string appUsername,
        string? contactName = null,
        string? contactEmail = null,
        string? reason = null,
        CancellationToken cancellationToken = default,
        string? language = null)
    {
        // A missing language is sent as en, and a missing name or reason as an empty string.
        var response = await _licensing.RequestAppAdminRecoveryAsync(appUsername, contactName ?? string.Empty, reason ?? string.Empty, language ?? "en", cancellationToken);
        return new AppAdminRecoveryRequestResult(response.IsAccepted, response.Message, response.RequestId, response.Status, response.RetryAfterSeconds);
    }

    public async Task<AppAdminRecoveryApplyResult> ApplyAppAdminRecoveryAsync(string appUsername, string resetCode, CancellationToken cancellationToken = default)
    {
        var response = await _licensing.ApplyAppAdminRecoveryAsync(appUsername, resetCode, cancellationToken);
        // A null message, request id or status becomes an empty string.
        return new AppAdminRecoveryApplyResult(response.IsApplied, response.Message ?? string.Empty, response.RequestId ?? string.Empty, response.Status ?? string.Empty);
    }

    /// <summary>
    /// Removes the licence and its state files, then validates again, so the access state follows.
    /// </summary>
    public async Task UninstallLicenseAsync()
    {
        await _licensing.UninstallLicenseAsync();
        // Both parameters keep their defaults, so this is a local validation that rewrites the
        // access state.
        await ValidateCurrentLicenseAsync();
    }

    /// <summary>
    /// An install that succeeds makes the data writable; a refused one leaves the installed
    /// licence, and so the access state, as they were.
    /// </summary>
    private async Task<LicenseValidationResult> InstalledAsync(WellaliaLicenseValidationResult result)
    {
        if (result.IsValid)
            _accessState.Update(false, null);
        // The read-only flag keeps its default here, so install results never report the read-only
        // workspace case.
        return new LicenseValidationResult(result.IsValid, result.Message, await ToPayloadAsync(result.License), OtpExpiresInSeconds: result.OtpExpiresInSeconds);
    }

    /// <summary>
    /// Copies the library payload field by field and adds the installed activation key, read again
    /// on each call. An empty or missing key is reported as null.
    /// </summary>
    private async Task<LicensePayload?> ToPayloadAsync(WellaliaLicensePayload? license)
        => license is null
            ? null
            : new LicensePayload(
                license.LicenseId, license.CustomerName, license.Edition, license.MachineCode, license.IssuedOnUtc,
                license.ExpiresOnUtc, license.MaxUsers, license.Features, license.ProductCode,
                await _licensing.ReadInstalledActivationKeyAsync() is { Length: > 0 } key ? key : null,
                license.CustomerEmail, license.RequireOnlineCheck, license.OnlineCheckIntervalDays,
                license.OnlineCheckGraceDays, license.ManagementMode);

    /// <summary>
    /// Each field of the library response passes through unchanged.
    /// </summary>
    private static AccountPasswordResetResult ToResetResult(WellaliaAppPasswordResetResponse response)
        => new(response.IsAccepted, response.Message, response.IsLocked, response.ResetCodeForTesting);

    /// <summary>
    /// Values are trimmed, and an unset variable reads as an empty string, never null.
    /// </summary>
    private static string Setting(string name) => Environment.GetEnvironmentVariable(name)?.Trim() ?? string.Empty;

    /// <summary>
    /// Forwards each report synchronously to the given delegate.
    /// </summary>
    private sealed class SyncProgress(Action<WellaliaReleaseDownloadProgress> report) : IProgress<WellaliaReleaseDownloadProgress>
    {
        public void Report(WellaliaReleaseDownloadProgress value) => report(value);
    }
}
