/*
 * Immutable records that carry a reset code for an app username, tied to product, license key and
 * machine code, and the result reported back.
 */
using System;
using System.Collections.Generic;

namespace Wellalia.Licensing;

public sealed record WellaliaAppAdminRecoveryApplyRequest(
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    string AppUsername,
    string ResetCode,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string>? Metadata = null);

/// <summary>
/// Message and RequestId may be null; Status is always present.
/// </summary>
public sealed record WellaliaAppAdminRecoveryApplyResponse(
    bool IsApplied,
    string? Message,
    string? RequestId,
    string Status);
