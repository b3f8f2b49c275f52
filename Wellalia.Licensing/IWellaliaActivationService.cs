/*
 * Declares the asynchronous operations callers use to check and refresh the current license,
 * install a key or license file, activate online, and sign in, sign up or verify an account email,
 * all of which report a WellaliaLicenseValidationResult. Password reset, app admin recovery and
 * trial signup return their own response types instead, and the availability query returns a plain
 * bool. Every operation takes an optional CancellationToken, while the machine code and license
 * path are synchronous properties.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Wellalia.Licensing;

public interface IWellaliaActivationService
{
    string MachineCode { get; }

    string LicensePath { get; }

    Task<WellaliaLicenseValidationResult> ValidateCurrentLicenseAsync(
        CancellationToken cancellationToken = default);

    Task<WellaliaLicenseValidationResult> RefreshCurrentLicenseStatusAsync(
        CancellationToken cancellationToken = default);

    Task<WellaliaLicenseValidationResult> InstallActivationKeyAsync(
        string activationKey,
        CancellationToken cancellationToken = default);

    Task<WellaliaLicenseValidationResult> InstallLicenseFileAsync(
        string sourcePath,
        CancellationToken cancellationToken = default);

    Task<WellaliaLicenseValidationResult> ActivateOnlineAsync(
        string activationKey,
        CancellationToken cancellationToken = default);

    Task<WellaliaLicenseValidationResult> SignInAccountAsync(
        string email,
        string password,
        string language,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload takes the same inputs as the shorter one plus allowLicenseReplacement. The
    /// declaration does not fix which flag value the shorter overload stands for, so each
    /// implementation decides it.
    /// </summary>
    Task<WellaliaLicenseValidationResult> SignInAccountAsync(
        string email,
        string password,
        string language,
        bool allowLicenseReplacement,
        CancellationToken cancellationToken = default);

    Task<WellaliaLicenseValidationResult> SignUpAccountAsync(
        string fullName,
        string email,
        string password,
        string phone,
        string country,
        string language,
        CancellationToken cancellationToken = default);

    Task<WellaliaLicenseValidationResult> VerifyAccountEmailAsync(
        string email,
        string password,
        string code,
        string language,
        CancellationToken cancellationToken = default);

    Task<WellaliaAppPasswordResetResponse> RequestAccountPasswordResetAsync(
        string email,
        string language,
        CancellationToken cancellationToken = default);

    Task<WellaliaAppPasswordResetResponse> ConfirmAccountPasswordResetAsync(
        string email,
        string code,
        string newPassword,
        string language,
        CancellationToken cancellationToken = default);

    Task<WellaliaAppAdminRecoveryResponse> RequestAppAdminRecoveryAsync(
        string appUsername,
        string contactName,
        string reason,
        string language,
        CancellationToken cancellationToken = default);

    Task<WellaliaAppAdminRecoveryApplyResponse> ApplyAppAdminRecoveryAsync(
        string appUsername,
        string resetCode,
        CancellationToken cancellationToken = default);

    Task<WellaliaAppTrialSignupResponse> RequestTrialAccountAsync(
        string fullName,
        string email,
        string password,
        string phone,
        string country,
        string language,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gives only yes or no, with no message, so a caller learns whether online activation is
    /// available but not why it is not.
    /// </summary>
    Task<bool> IsOnlineActivationAvailableAsync(
        CancellationToken cancellationToken = default);
}
