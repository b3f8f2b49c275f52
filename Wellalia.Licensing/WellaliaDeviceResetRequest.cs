/*
 * Immutable record bundling the fields of a device reset request.
 */
namespace Wellalia.Licensing;

/// <summary>
/// Same fields as the admin recovery request except AppUsername.
/// </summary>
public sealed record WellaliaDeviceResetRequest(
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    string ContactName,
    string ContactEmail,
    string Reason,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string> Metadata);
