/*
 * Immutable records for confirming an app password reset and for its reply, each with optional
 * string metadata.
 */
namespace Wellalia.Licensing;

/// <summary>
/// Metadata defaults to null, so callers may omit it.
/// </summary>
public sealed record WellaliaAppPasswordResetConfirmRequest(
    string Email,
    string Code,
    string NewPassword,
    string Language,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string>? Metadata = null);

public sealed record WellaliaAppPasswordResetResponse(
    bool IsAccepted,
    string Message,
    bool EmailDeliveryConfigured,
    bool IsLocked,
    string? ResetCodeForTesting,
    IReadOnlyDictionary<string, string>? Metadata);
