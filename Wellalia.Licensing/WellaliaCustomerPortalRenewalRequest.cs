/*
 * Immutable record for a license-renewal request: key, optional contact details, UTC timestamp,
 * nonce and metadata.
 */
namespace Wellalia.Licensing;

public sealed record WellaliaCustomerPortalRenewalRequest(
    string ProductCode,
    string LicenseKey,
    string? CustomerEmail,
    string? ContactName,
    string? Message,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string> Metadata);
