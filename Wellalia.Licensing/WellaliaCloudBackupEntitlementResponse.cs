/*
 * Immutable positional records with value equality, pairing an entitlement request with a response
 * of status flags, storage byte counts and a retention limit.
 */
using System;

namespace Wellalia.Licensing;

public sealed record WellaliaCloudBackupEntitlementRequest(
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    DateTime RequestedOnUtc,
    string Nonce);

public sealed record WellaliaCloudBackupEntitlementResponse(
    bool IsResolved,
    string Message,
    string Status,
    bool IsEnabled,
    bool CanCreate,
    bool CanRestore,
    DateTime? ExpiresOnUtc,
    long StorageQuotaBytes,
    long StorageUsedBytes,
    int RetentionLimit);
