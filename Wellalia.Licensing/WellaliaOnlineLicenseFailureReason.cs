/*
 * Lists reasons an online license check can fail; None is 0 and Unknown is pinned at 99.
 */
namespace Wellalia.Licensing;

public enum WellaliaOnlineLicenseFailureReason
{
    None = 0,
    Banned,
    Revoked,
    Suspended,
    Expired,
    ProductDisabled,
    ProductMismatch,
    MachineLimitReached,
    MachineNotActivated,
    NotFound,
    RateLimited,
    Refused,
    NetworkUnavailable,
    Timeout,
    InvalidResponse,
    Unknown = 99
}
