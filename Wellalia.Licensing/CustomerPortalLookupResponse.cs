/*
 * Immutable records for a customer-portal license lookup result: a verification flag, a message
 * and an optional license summary with activation counts, machines and metadata.
 */
namespace Wellalia.Licensing;

public sealed record WellaliaCustomerPortalLookupResponse(
    bool IsVerified,
    string Message,
    WellaliaCustomerPortalLicenseSummary? License);

public sealed record WellaliaCustomerPortalLicenseSummary(
    string ProductCode,
    string ProductName,
    string LicenseKey,
    string CustomerName,
    string CustomerEmail,
    string Edition,
    string Status,
    DateTime IssuedOnUtc,
    DateTime? ExpiresOnUtc,
    int MaxActivations,
    int UsedActivations,
    int PendingResetRequests,
    bool CanUseLicense,
    bool CanRequestOfflineLicense,
    IReadOnlyList<WellaliaCustomerPortalMachine> Machines,
    IReadOnlyDictionary<string, string> Metadata)
{
    /// <summary>
    /// Set only through an initializer, outside the positional constructor; otherwise an empty
    /// list.
    /// </summary>
    public IReadOnlyList<WellaliaCustomerPortalRequestSummary> Requests { get; init; } = [];
}
