/*
 * Immutable value asking for an offline license for one machine; unlike the reset request, email
 * and machine code are declared non-nullable.
 */
namespace Wellalia.Licensing;

public sealed record WellaliaCustomerPortalOfflineLicenseRequest(
    string ProductCode,
    string LicenseKey,
    string CustomerEmail,
    string MachineCode,
    string? AppVersion,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string>? Metadata = null);
