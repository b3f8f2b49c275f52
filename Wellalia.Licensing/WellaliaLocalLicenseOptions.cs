/*
 * Builds the on-disk locations for the license file and the three state files from one set of
 * licensing options. Each resolver places its file in a folder named by ApplicationDataFolderName
 * under the user's local application data directory. It creates that folder first, so callers can
 * open the returned path for writing without preparing directories.
 */
namespace Wellalia.Licensing;

/// <summary>
/// Positional record holding product, activation and storage settings. The defaults give a
/// two-minute online check interval and an offline grace period of 1440 minutes, which is one day.
/// </summary>
public sealed record WellaliaLocalLicenseOptions(
    WellaliaProductProfile Product,
    string ApplicationDataFolderName,
    string LicenseFileName,
    string ShortActivationSecret,
    string CustomerName = "",
    Uri? OnlineActivationEndpoint = null,
    string AppVersion = "1.0.0",
    string PublicKeyPem = "",
    string OnlineCheckStateFileName = "license-online-check.bin",
    string LicenseBlockStateFileName = "license-server-block.bin",
    string ClockGuardStateFileName = "license-clock-guard.bin",
    bool AllowLegacyShortActivationKeys = false,
    int OnlineManagedCheckIntervalMinutes = 2,
    int OnlineManagedOfflineGraceMinutes = 1440)
{
    public string ResolveLicensePath()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ApplicationDataFolderName);
        // CreateDirectory does nothing when the folder already exists, so each resolver can be
        // called repeatedly.
        Directory.CreateDirectory(root);
        return Path.Combine(root, LicenseFileName);
    }

    public string ResolveOnlineCheckStatePath()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ApplicationDataFolderName);
        Directory.CreateDirectory(root);
        return Path.Combine(root, OnlineCheckStateFileName);
    }

    public string ResolveLicenseBlockStatePath()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ApplicationDataFolderName);
        Directory.CreateDirectory(root);
        return Path.Combine(root, LicenseBlockStateFileName);
    }

    public string ResolveClockGuardStatePath()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ApplicationDataFolderName);
        Directory.CreateDirectory(root);
        return Path.Combine(root, ClockGuardStateFileName);
    }
}
