using System.Security.Cryptography;

namespace Wellalia.Licensing;

/// <summary>
/// Data recovered from a Wellalia short license key.
/// </summary>
public sealed record WellaliaShortLicenseKeyData(
    string ProductCode,
    string MachineCode,
    string Edition,
    DateTime? ExpiresOnUtc);
