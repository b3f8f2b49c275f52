/*
 * Declares immutable positional records for license data: a request with customer and machine
 * details, the terms a license grants, and a file pairing payload text with signature text.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace Wellalia.Licensing;

/// <summary>
/// Record equality compares Metadata by reference, so equal dictionary contents alone do not make
/// two requests equal.
/// </summary>
public sealed record WellaliaLicenseRequest(
    string ProductCode,
    string ProductName,
    string AppVersion,
    string MachineCode,
    string CustomerName,
    string ContactName,
    string Email,
    string Phone,
    string RequestedEdition,
    DateTime CreatedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string> Metadata);

/// <summary>
/// Omitted trailing arguments leave the online check off with zero-day interval and grace, and
/// Features compares by array reference.
/// </summary>
public sealed record WellaliaLicensePayload(
    string LicenseId,
    string ProductCode,
    string CustomerName,
    string Edition,
    string MachineCode,
    DateTime IssuedOnUtc,
    DateTime? ExpiresOnUtc,
    int MaxUsers,
    string[] Features,
    string CustomerEmail = "",
    bool RequireOnlineCheck = false,
    int OnlineCheckIntervalDays = 0,
    int OnlineCheckGraceDays = 0,
    string ManagementMode = "");

/// <summary>
/// Both values are plain strings with no shown format.
/// </summary>
public sealed record WellaliaSignedLicenseFile(string Payload, string Signature);
