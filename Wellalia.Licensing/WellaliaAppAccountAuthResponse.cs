/*
 * Immutable reply from app account authentication: outcome and message, optional license key,
 * expiry and signed file, customer details and verification flags.
 */
namespace Wellalia.Licensing;

/// <summary>
/// The final three values default to null and may be omitted.
/// </summary>
public sealed record WellaliaAppAccountAuthResponse(
    bool IsAuthenticated,
    string Message,
    string? LicenseKey,
    DateTime? ExpiresOnUtc,
    WellaliaSignedLicenseFile? LicenseFile,
    string? CustomerName,
    string? Email,
    bool IsTrial,
    bool IsNewAccount,
    bool RequiresEmailVerification,
    bool EmailDeliveryConfigured,
    string? VerificationCodeForTesting,
    IReadOnlyDictionary<string, string>? Metadata,
    int? RetryAfterSeconds = null,
    int? OtpExpiresInSeconds = null,
    string? FailureCode = null);
