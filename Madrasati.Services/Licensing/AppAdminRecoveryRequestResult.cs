/*
 * Immutable outcome of an admin recovery request, with an optional retry delay.
 */
namespace Madrasati.Services.Licensing;

public sealed record AppAdminRecoveryRequestResult(
    bool IsAccepted,
    string Message,
    string? RequestId,
    string? Status,
    int? RetryAfterSeconds = null);
