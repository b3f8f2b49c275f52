/*
 * Immutable reply to an offline license request: a status flag and message, plus a signed license
 * file, key, file name and expiry, each nullable.
 */
namespace Wellalia.Licensing;

public sealed record WellaliaCustomerPortalOfflineLicenseResponse(
    bool IsIssued,
    string Message,
    WellaliaSignedLicenseFile? LicenseFile,
    string? LicenseKey,
    string? FileName,
    DateTime? ExpiresOnUtc,
    IReadOnlyDictionary<string, string>? Metadata = null);
