/*
 * Holds the cloud-backup entitlement status strings; each value equals its constant name.
 */
namespace Wellalia.Licensing;

public static class WellaliaCloudBackupEntitlementStatuses
{
    public const string Active = "Active";
    public const string Disabled = "Disabled";
    public const string Expired = "Expired";
    public const string Unavailable = "Unavailable";
}
