/*
 * Immutable value for one request to reset the device bound to a license key; only product code,
 * key, timestamp and nonce are declared non-nullable.
 */
namespace Wellalia.Licensing;

public sealed record WellaliaCustomerPortalDeviceResetRequest(
    string ProductCode,
    string LicenseKey,
    string? CustomerEmail,
    string? MachineCode,
    string? ContactName,
    string? Reason,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string>? Metadata = null);
