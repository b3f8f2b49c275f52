/*
 * Names the two license management modes as strings equal to their constant names.
 */
namespace Wellalia.Licensing;

public static class WellaliaLicenseManagementModes
{
    public const string OnlineManaged = "OnlineManaged";
    public const string OfflineGrant = "OfflineGrant";
}
