/*
 * Signs and checks release manifests with RSA-SHA256 and PKCS#1 v1.5 padding, storing the
 * signature as Base64 in the manifest's Signature property. Signing and verifying both build the
 * same bytes in CreateSignaturePayload: chosen manifest fields are trimmed and normalized, put
 * into a private record with a version tag, and serialized to compact JSON. The Signature field is
 * therefore never part of what is signed. The PEM overloads import the key into a temporary RSA
 * instance and hand off to the RSA overloads.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Wellalia.Licensing;

public static class WellaliaReleaseManifestSigner
{
    /// <summary>
    /// This is serialized as the first field of every payload, so changing it invalidates all
    /// existing signatures.
    /// </summary>
    private const string PayloadVersion = "wellalia.release-manifest.v1";

    /// <summary>
    /// Web defaults give camelCase property names, and with no indentation the signed bytes depend
    /// only on field values and on the record's property names and order.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public static WellaliaReleaseManifest Sign(WellaliaReleaseManifest manifest, RSA privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        var payload = CreateSignaturePayload(manifest);
        var signature = privateKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Returns a copy with Signature set and leaves the input manifest unchanged.
        return manifest with { Signature = Convert.ToBase64String(signature) };
    }

    public static WellaliaReleaseManifest Sign(WellaliaReleaseManifest manifest, string privateKeyPem)
    {
        if (string.IsNullOrWhiteSpace(privateKeyPem))
        {
            throw new ArgumentException("A release signing private key is required.", nameof(privateKeyPem));
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        return Sign(manifest, rsa);
    }

    public static bool Verify(WellaliaReleaseManifest manifest, string publicKeyPem)
    {
        if (manifest is null || string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return false;
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        return Verify(manifest, rsa);
    }

    public static bool Verify(WellaliaReleaseManifest manifest, RSA publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        // A missing or blank signature counts as unsigned and fails without using the key.
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Signature))
        {
            return false;
        }

        try
        {
            var payload = CreateSignaturePayload(manifest);
            var signature = Convert.FromBase64String(manifest.Signature);
            return publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException)
        {
            // Malformed Base64 in Signature raises FormatException in Convert.FromBase64String and
            // is reported as a failed check.
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public static bool HasValidSha256(string? sha256)
    {
        // A SHA-256 digest is 32 bytes, which is 64 hex characters, and either letter case passes.
        if (sha256 is null || sha256.Length != 64)
        {
            return false;
        }

        foreach (var ch in sha256)
        {
            var isHexDigit = ch is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
            if (!isHexDigit)
            {
                return false;
            }
        }

        return true;
    }

    private static byte[] CreateSignaturePayload(WellaliaReleaseManifest manifest)
    {
        // Normalization keeps the signature stable across cosmetic edits. ProductCode is
        // upper-cased and Sha256 lower-cased, null strings become empty, and negative FileSize
        // becomes 0. FileName keeps only its last path segment, so "builds/app.zip" becomes
        // "app.zip". PublishedOnUtc becomes whole Unix seconds in UTC, so sub-second differences
        // do not change the signature.
        var payload = new ReleaseManifestSignaturePayload(
            PayloadVersion,
            NormalizeUpper(manifest.ProductCode),
            NormalizeText(manifest.ProductName),
            NormalizeText(manifest.Version),
            NormalizeText(manifest.Channel),
            NormalizeText(manifest.Title),
            manifest.ReleaseNotes?.Trim() ?? string.Empty,
            NormalizeFileName(manifest.FileName),
            manifest.IsMandatory,
            new DateTimeOffset(manifest.PublishedOnUtc.ToUniversalTime()).ToUnixTimeSeconds(),
            Math.Max(0, manifest.FileSize),
            NormalizeLower(manifest.Sha256),
            NormalizeText(manifest.DownloadUrl));

        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, JsonOptions));
    }

    private static string NormalizeUpper(string value) => (value ?? string.Empty).Trim().ToUpperInvariant();

    private static string NormalizeLower(string value) => (value ?? string.Empty).Trim().ToLowerInvariant();

    private static string NormalizeText(string value) => (value ?? string.Empty).Trim();

    private static string NormalizeFileName(string value) => Path.GetFileName((value ?? string.Empty).Trim());

    private sealed record ReleaseManifestSignaturePayload(
        string PayloadVersion,
        string ProductCode,
        string ProductName,
        string Version,
        string Channel,
        string Title,
        string ReleaseNotes,
        string FileName,
        bool IsMandatory,
        long PublishedOnUnixSeconds,
        long FileSize,
        string Sha256,
        string DownloadUrl);
}
