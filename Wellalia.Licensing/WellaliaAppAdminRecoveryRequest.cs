/*
 * Immutable record bundling the fields of an app-admin recovery request.
 */
namespace Wellalia.Licensing;

/// <summary>
/// Equality compares all ten components, and compares Metadata by reference.
/// </summary>
public sealed record WellaliaAppAdminRecoveryRequest(
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    string AppUsername,
    string ContactName,
    string ContactEmail,
    string Reason,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string> Metadata);
