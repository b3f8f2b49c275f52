/*
 * Immutable value records carrying the outcome of an admin recovery apply, the outcome of an
 * account password reset, and a product's support contact details.
 */
using Wellalia.Licensing;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Licensing;

public sealed record AppAdminRecoveryApplyResult(
    bool IsApplied,
    string Message,
    string RequestId,
    string Status);

/// <summary>
/// IsLocked defaults to false and ResetCodeForTesting to null, so callers may omit both.
/// </summary>
public sealed record AccountPasswordResetResult(
    bool IsAccepted,
    string Message,
    bool IsLocked = false,
    string? ResetCodeForTesting = null);

/// <summary>
/// UpdatedOnUtc defaults to null when no timestamp is supplied.
/// </summary>
public sealed record SupportContactInfo(
    string ProductCode,
    string SupportEmail,
    string PhoneNumber,
    string WhatsAppNumber,
    string WhatsAppUrl,
    string WebsiteUrl,
    DateTime? UpdatedOnUtc = null);
