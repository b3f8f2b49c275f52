/*
 * Immutable records for online license activation and status checks: requests carry product,
 * machine code, license key, UTC request time and nonce, while results report success, a message
 * and optional license data.
 */
using System;
using System.Collections.Generic;

namespace Wellalia.Licensing;

/// <summary>
/// Built with only the first three arguments, a result needs no email verification, has no OTP
/// expiry, no paired session and no failure code.
/// </summary>
public sealed record WellaliaLicenseValidationResult(
    bool IsValid,
    string Message,
    WellaliaLicensePayload? License,
    bool RequiresEmailVerification = false,
    int? OtpExpiresInSeconds = null,
    bool DeviceSessionPaired = false,
    string? FailureCode = null);

public sealed record WellaliaOnlineActivationRequest(
    string ProductCode,
    string ProductName,
    string AppVersion,
    string MachineCode,
    string LicenseKey,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string>? Metadata);

public sealed record WellaliaOnlineActivationResponse(
    bool IsActivated,
    string Message,
    WellaliaSignedLicenseFile? LicenseFile,
    string? SerialKey,
    string? LicenseKey,
    DateTime? ExpiresOnUtc,
    IReadOnlyDictionary<string, string>? Metadata)
{
    /// <summary>
    /// Not stored: each read reclassifies Message and Metadata, so a with-expression changing
    /// either changes this value.
    /// </summary>
    public WellaliaOnlineLicenseFailureReason FailureReason =>
        WellaliaOnlineFailureClassifier.Classify(Message, Metadata);

    /// <summary>
    /// Runs the classification again on every read.
    /// </summary>
    public bool IsBanned => FailureReason == WellaliaOnlineLicenseFailureReason.Banned;
}

public sealed record WellaliaOnlineLicenseStatusRequest(
    string ProductCode,
    string AppVersion,
    string MachineCode,
    string LicenseKey,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string>? Metadata = null);
