/*
 * Tracks an admin-recovery cooldown: read its status, record an attempt, apply a server-given
 * count of remaining seconds, or reset it.
 */
namespace Madrasati.Services.Auth;

public interface IAdminRecoveryCooldownService
{
    Task<AdminRecoveryCooldownStatus> GetStatusAsync();
    Task<AdminRecoveryCooldownStatus> RecordAttemptAsync();
    Task<AdminRecoveryCooldownStatus> ApplyServerCooldownAsync(int secondsRemaining);
    Task ResetAsync();
}
