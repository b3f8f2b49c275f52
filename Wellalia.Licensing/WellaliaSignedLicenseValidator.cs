/*
 * Checks an RSA-signed license file against a PEM public key, the expected product and a machine
 * code, and reports the outcome as a result instead of throwing. Validate first rejects incomplete
 * input and then Base64-decodes the payload and signature. It verifies the signature over the raw
 * payload bytes with SHA-256 and PKCS#1 padding, and only after that parses the JSON. The product,
 * machine and expiry checks follow in that order. Their failures carry the parsed payload, while
 * earlier failures and read errors carry null.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Wellalia.Licensing;

public static class WellaliaSignedLicenseValidator
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so camelCase keys in the payload bind
    /// to the payload type.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public static WellaliaLicenseValidationResult Validate(
        WellaliaSignedLicenseFile licenseFile,
        string publicKeyPem,
        WellaliaProductProfile product,
        string machineCode,
        DateTime? utcNow = null)
    {
        try
        {
            // A payload or signature that holds only whitespace counts as missing.
            if (licenseFile == null ||
                string.IsNullOrWhiteSpace(licenseFile.Payload) ||
                string.IsNullOrWhiteSpace(licenseFile.Signature))
            {
                return Failed("License file is incomplete.");
            }

            if (string.IsNullOrWhiteSpace(publicKeyPem))
            {
                return Failed("Product public signing key is missing.");
            }

            // Invalid Base64 throws FormatException here, and the catch below turns it into a read
            // failure.
            var payloadBytes = Convert.FromBase64String(licenseFile.Payload);
            var signatureBytes = Convert.FromBase64String(licenseFile.Signature);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);

            // The signature is checked before any JSON parsing, so every field examined below
            // comes from bytes whose signature matched.
            if (!rsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1))
            {
                return Failed("License signature is invalid.");
            }

            var payload = JsonSerializer.Deserialize<WellaliaLicensePayload>(payloadBytes, JsonOptions);
            if (payload == null || string.IsNullOrWhiteSpace(payload.ProductCode))
            {
                return Failed("License payload is invalid.");
            }

            // Both sides are trimmed and compared ignoring case, so " abc " matches "ABC".
            if (!string.Equals(payload.ProductCode.Trim(), product.ProductCode.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return new WellaliaLicenseValidationResult(
                    false,
                    "License belongs to another product.",
                    payload);
            }

            if (!string.Equals(payload.MachineCode.Trim(), machineCode.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return new WellaliaLicenseValidationResult(
                    false,
                    "License belongs to another computer.",
                    payload);
            }

            // Passing utcNow pins the clock. Local or Unspecified values are converted to UTC, and
            // ToUniversalTime treats Unspecified as local time.
            var currentUtc = NormalizeUtc(utcNow ?? DateTime.UtcNow);
            // Because the test uses <=, a license expiring at exactly the current instant already
            // counts as expired. A payload with no expiry never fails this check.
            if (payload.ExpiresOnUtc.HasValue && NormalizeUtc(payload.ExpiresOnUtc.Value) <= currentUtc)
            {
                return new WellaliaLicenseValidationResult(
                    false,
                    "License has expired.",
                    payload);
            }

            return new WellaliaLicenseValidationResult(true, "License is valid.", payload);
        }
        catch (Exception ex) when (
            ex is JsonException ||
            ex is FormatException ||
            ex is CryptographicException)
        {
            // Only JSON, format and cryptographic exceptions map to this generic message; an
            // exception of any other type propagates to the caller.
            return Failed("License file could not be read.");
        }
    }

    /// <summary>
    /// Builds a failed result with a null payload.
    /// </summary>
    private static WellaliaLicenseValidationResult Failed(string message)
    {
        return new WellaliaLicenseValidationResult(false, message, null);
    }

    /// <summary>
    /// Returns UTC-kind values unchanged and converts any other kind, so the two sides of the
    /// expiry comparison share one time base.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
    {
        return value.Kind == DateTimeKind.Utc
            ? value
            : value.ToUniversalTime();
    }
}
