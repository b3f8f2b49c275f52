/*
 * Carries a validity flag and message, the payload if any, a read-only flag, and optional retry
 * and OTP times in seconds.
 */
namespace Madrasati.Services.Licensing;

public sealed record LicenseValidationResult(
    bool IsValid,
    string Message,
    LicensePayload? License,
    bool IsExpiredReadOnly = false,
    int? RetryAfterSeconds = null,
    int? OtpExpiresInSeconds = null);
