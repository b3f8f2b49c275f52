/*
 * Positional records carrying a trial signup request, its response, and an account sign-in
 * request; their properties are init-only and equality compares values.
 */
using System;
using System.Collections.Generic;

namespace Wellalia.Licensing
{
    /// <summary>
    /// Phone may be null and Metadata defaults to null, so callers may omit it.
    /// </summary>
    public sealed record WellaliaAppTrialSignupRequest(
        string ProductCode,
        string ProductName,
        string AppVersion,
        string MachineCode,
        string FullName,
        string Email,
        string Password,
        string? Phone,
        string Country,
        string Language,
        DateTime RequestedOnUtc,
        string Nonce,
        IReadOnlyDictionary<string, string>? Metadata = null);

    /// <summary>
    /// LicenseKey and ExpiresOnUtc are nullable, and Metadata has no default, so callers must pass
    /// it, even as null.
    /// </summary>
    public sealed record WellaliaAppTrialSignupResponse(
        bool IsCreated,
        string Message,
        string? LicenseKey,
        DateTime? ExpiresOnUtc,
        bool RequiresEmailVerification,
        bool EmailDeliveryConfigured,
        string? VerificationCodeForTesting,
        IReadOnlyDictionary<string, string>? Metadata);

    /// <summary>
    /// Carries the signup fields except name, phone and country; Metadata stays optional.
    /// </summary>
    public sealed record WellaliaAppAccountSigninRequest(
        string ProductCode,
        string ProductName,
        string AppVersion,
        string MachineCode,
        string Email,
        string Password,
        string Language,
        DateTime RequestedOnUtc,
        string Nonce,
        IReadOnlyDictionary<string, string>? Metadata = null);
}
