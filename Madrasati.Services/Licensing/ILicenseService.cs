/*
 * Licensing contract: it exposes the machine code, license path, product code, portal URL and
 * online activation endpoint, validates the current license, and installs a license from a file, a
 * serial key or online activation. It also covers customer account sign-in, sign-up, reconnect and
 * email verification, account password reset, software update check, download and event reporting,
 * and app-admin recovery as a request then apply pair. Most calls accept an optional
 * CancellationToken.
 */
namespace Madrasati.Services.Licensing;

public interface ILicenseService
{
    string MachineCode { get; }
    string LicensePath { get; }
    string ProductCode { get; }
    string CustomerPortalUrl { get; }
    Uri OnlineActivationEndpoint { get; }

    Task<SupportContactInfo> GetSupportContactInfoAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Both parameters are optional: statusContext defaults to General and forceOnlineRefresh to
    /// false.
    /// </summary>
    Task<LicenseValidationResult> ValidateCurrentLicenseAsync(string statusContext = "General", bool forceOnlineRefresh = false);
    /// <summary>
    /// The token is nullable, so callers must handle a null result; forceRefresh defaults to false.
    /// </summary>
    Task<string?> GetDeviceSessionTokenAsync(bool forceRefresh = false, CancellationToken cancellationToken = default);
    Task<bool> NeedsSecureAccountReconnectAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The file, serial key and online activation paths all return LicenseValidationResult, so
    /// callers can handle their outcomes the same way.
    /// </summary>
    Task<LicenseValidationResult> InstallLicenseAsync(string sourcePath);
    Task<LicenseValidationResult> InstallSerialKeyAsync(string serialKey);
    Task<bool> IsOnlineActivationAvailableAsync(CancellationToken cancellationToken = default);
    Task<LicenseValidationResult> ActivateOnlineAsync(string licenseKey, CancellationToken cancellationToken = default);
    /// <summary>
    /// Account calls each take a language string, and the Reconnect variants take the same
    /// parameters as sign-in, sign-up and email verification respectively.
    /// </summary>
    Task<LicenseValidationResult> SignInAccountAsync(string email, string password, string language, CancellationToken cancellationToken = default);
    Task<LicenseValidationResult> ReconnectAccountAsync(string email, string password, string language, CancellationToken cancellationToken = default);
    Task<LicenseValidationResult> SignUpAccountAsync(string fullName, string email, string password, string phone, string country, string language, CancellationToken cancellationToken = default);
    Task<LicenseValidationResult> ReconnectNewAccountAsync(string fullName, string email, string password, string phone, string country, string language, CancellationToken cancellationToken = default);
    /// <summary>
    /// Email verification takes the password again along with the code.
    /// </summary>
    Task<LicenseValidationResult> VerifyAccountEmailAsync(string email, string password, string code, string language, CancellationToken cancellationToken = default);
    Task<LicenseValidationResult> VerifyReconnectAccountEmailAsync(string email, string password, string code, string language, CancellationToken cancellationToken = default);
    /// <summary>
    /// Password reset is two steps: request with an email, then apply with a code and the new
    /// password.
    /// </summary>
    Task<AccountPasswordResetResult> RequestAccountPasswordResetAsync(string email, string language, CancellationToken cancellationToken = default);
    Task<AccountPasswordResetResult> ApplyAccountPasswordResetAsync(string email, string code, string newPassword, string language, CancellationToken cancellationToken = default);
    /// <summary>
    /// channel defaults to Stable, and the result returned here is the input that
    /// DownloadUpdateAsync and ReportUpdateEventAsync take.
    /// </summary>
    Task<SoftwareUpdateCheckResult> CheckForUpdateAsync(string channel = "Stable", CancellationToken cancellationToken = default);
    /// <summary>
    /// progress is optional and may be null.
    /// </summary>
    Task<SoftwareUpdateDownloadResult> DownloadUpdateAsync(
        SoftwareUpdateCheckResult update,
        IProgress<SoftwareUpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// message and bytes are optional, so an event can be reported with only its kind.
    /// </summary>
    Task ReportUpdateEventAsync(
        SoftwareUpdateCheckResult update,
        string eventKind,
        string message = "",
        long bytes = 0,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Only appUsername is required, and language comes after the CancellationToken, so a
    /// positional call that sets language must pass a token first.
    /// </summary>
    Task<AppAdminRecoveryRequestResult> RequestAppAdminRecoveryAsync(
        string appUsername,
        string? contactName = null,
        string? contactEmail = null,
        string? reason = null,
        CancellationToken cancellationToken = default,
        string? language = null);
    /// <summary>
    /// Second step of recovery, taking appUsername with a resetCode.
    /// </summary>
    Task<AppAdminRecoveryApplyResult> ApplyAppAdminRecoveryAsync(
        string appUsername,
        string resetCode,
        CancellationToken cancellationToken = default);
    Task UninstallLicenseAsync();
}
