/*
 * Immutable request records for app account signup, email verification and password reset, each
 * with a UTC request time, a nonce and optional string metadata.
 */
using System;
using System.Collections.Generic;

namespace Wellalia.Licensing;

/// <summary>
/// Pairs product, version and machine fields with the person's details and password; Metadata is
/// null when omitted.
/// </summary>
public sealed record WellaliaAppAccountSignupRequest(
    string ProductCode,
    string ProductName,
    string AppVersion,
    string MachineCode,
    string FullName,
    string Email,
    string Password,
    string Phone,
    string Country,
    string Language,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string>? Metadata = null);

/// <summary>
/// Repeats email and password alongside the verification Code.
/// </summary>
public sealed record WellaliaAppEmailVerificationRequest(
    string ProductCode,
    string ProductName,
    string AppVersion,
    string MachineCode,
    string Email,
    string Password,
    string Code,
    string Language,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string>? Metadata = null);

/// <summary>
/// Omits product and machine fields, keeping only email, language, time and nonce.
/// </summary>
public sealed record WellaliaAppPasswordResetRequest(
    string Email,
    string Language,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string>? Metadata = null);
