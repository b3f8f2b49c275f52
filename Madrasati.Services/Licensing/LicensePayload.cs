/*
 * Immutable record of license terms: customer, edition, machine code, issue date, optional expiry,
 * user limit and features.
 */
namespace Madrasati.Services.Licensing;

/// <summary>
/// Unless set, product code is MADRASATI, key and email are null, online checks are off with zero
/// interval and grace days, and the management mode is empty.
/// </summary>
public sealed record LicensePayload(
    string LicenseId,
    string CustomerName,
    string Edition,
    string MachineCode,
    DateTime IssuedOnUtc,
    DateTime? ExpiresOnUtc,
    int MaxUsers,
    string[] Features,
    string ProductCode = "MADRASATI",
    string? LicenseKey = null,
    string? CustomerEmail = null,
    bool RequireOnlineCheck = false,
    int OnlineCheckIntervalDays = 0,
    int OnlineCheckGraceDays = 0,
    string ManagementMode = "");
