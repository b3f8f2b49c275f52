using System;
using System.Collections.Generic;

namespace Wellalia.Licensing;

/// <summary>Encrypted marker stored after the licensing server durably denies a cached license.</summary>
public sealed record WellaliaLicenseBlockState(
    DateTime BlockedOnUtc,
    string ProductCode,
    string MachineCode,
    string LicenseKey,
    string? LicenseId,
    WellaliaOnlineLicenseFailureReason Reason,
    string? Message,
    Dictionary<string, string>? Metadata);

/// <summary>Result of checking a cached license against a locally stored server block.</summary>
public sealed record WellaliaLicenseBlockResult(bool IsBlocked, string Message, WellaliaLicenseBlockState? State);
