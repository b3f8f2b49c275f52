/*
 * Records for a device-session exchange: a request with the license key, machine code, credential,
 * timestamp and nonce; a response saying whether a token was issued; and the session held
 * afterwards.
 */
namespace Wellalia.Licensing;

public sealed record WellaliaDeviceSession(
    string ProductCode,
    string MachineCode,
    string LicenseId,
    string LicenseKeySha256,
    string DeviceCredential,
    string Token,
    DateTime? ExpiresOnUtc);

public sealed record WellaliaDeviceSessionExchangeRequest(
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    string DeviceCredential,
    DateTime RequestedOnUtc,
    string Nonce);

public sealed record WellaliaDeviceSessionExchangeResponse(
    bool IsIssued,
    string Message,
    string? DeviceSessionToken,
    DateTime? ExpiresOnUtc);
