/*
 * Pairs a license payload string with its signature, plus optional key and source.
 */
namespace Madrasati.Services.Licensing;

public sealed record LicenseFile(
    string Payload,
    string Signature,
    string? LicenseKey = null,
    string? Source = null);
