/*
 * Immutable record for a renewal reply: acceptance flag, message and optional request id.
 */
namespace Wellalia.Licensing;

public sealed record WellaliaCustomerPortalRenewalResponse(
    bool IsAccepted,
    string Message,
    string? RequestId);
