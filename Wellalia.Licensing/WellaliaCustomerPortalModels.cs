/*
 * Immutable records for a customer portal lookup: a request identified by product, license key and
 * customer email, plus summaries of requests and machines.
 */
using System;
using System.Collections.Generic;

namespace Wellalia.Licensing;

public sealed record WellaliaCustomerPortalLookupRequest(
    string ProductCode,
    string LicenseKey,
    string CustomerEmail,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string>? Metadata = null);

/// <summary>
/// ReviewedOnUtc is nullable, so null means no review time was recorded.
/// </summary>
public sealed record WellaliaCustomerPortalRequestSummary(
    string RequestId,
    string Type,
    string Status,
    string? Message,
    string? AdminNote,
    DateTime CreatedOnUtc,
    DateTime? ReviewedOnUtc);

/// <summary>
/// AppVersion and LastSeenOnUtc may be null; CreatedOnUtc is always set.
/// </summary>
public sealed record WellaliaCustomerPortalMachine(
    string MachineCode,
    string? AppVersion,
    string Status,
    DateTime CreatedOnUtc,
    DateTime? LastSeenOnUtc);
