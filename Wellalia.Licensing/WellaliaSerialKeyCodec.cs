/*
 * Packs a signed license file (Base64 payload and signature) into a serial key that can be typed,
 * and unpacks it again. Encode writes a two-byte big-endian payload length, then the payload
 * bytes, then the signature bytes. It encodes them in unpadded Base32, puts the four-character
 * prefix from WellaliaShortLicenseKeyCodec.NormalizePrefix in front and splits the result into
 * hyphen-separated groups of four. TryDecode first tries an older dot-separated form with a fixed
 * prefix and Base64url parts, then reverses the Base32 layout. It returns false on malformed
 * input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wellalia.Licensing;

public static class WellaliaSerialKeyCodec
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private const string LegacyPrefix = "MDRS1";

    public static string Encode(WellaliaSignedLicenseFile licenseFile, string prefix)
    {
        var payloadBytes = Convert.FromBase64String(licenseFile.Payload);
        var signatureBytes = Convert.FromBase64String(licenseFile.Signature);
        // The length header has only two bytes, so a payload above 65535 bytes cannot be
        // described.
        if (payloadBytes.Length > ushort.MaxValue)
        {
            throw new InvalidOperationException("License payload is too large for a serial key.");
        }

        var combined = new byte[payloadBytes.Length + signatureBytes.Length + 2];
        // The length is stored big-endian: a 300-byte payload gives header bytes 1 and 44 (1 × 256
        // + 44).
        combined[0] = (byte)(payloadBytes.Length >> 8);
        combined[1] = (byte)payloadBytes.Length;
        Buffer.BlockCopy(payloadBytes, 0, combined, 2, payloadBytes.Length);
        Buffer.BlockCopy(signatureBytes, 0, combined, payloadBytes.Length + 2, signatureBytes.Length);

        var normalizedPrefix = WellaliaShortLicenseKeyCodec.NormalizePrefix(prefix);
        var normalized = normalizedPrefix + EncodeBase32(combined);

        // The prefix is always four characters, so the first group of the output is exactly the
        // prefix.
        return FormatGrouped(normalized);
    }

    public static bool TryDecode(string serialKey, string prefix, out WellaliaSignedLicenseFile? licenseFile)
    {
        licenseFile = null;
        // Only whitespace is removed here; hyphens and dots are kept so that the dot-separated
        // legacy form can still be recognized.
        var normalizedInput = new string(serialKey.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).Trim();
        if (TryDecodeLegacy(normalizedInput, out licenseFile))
        {
            return true;
        }

        // In the Base32 form hyphens are only group separators and are dropped before decoding.
        // Upper-casing matches the upper-case Base32 alphabet.
        var normalized = new string(normalizedInput
            .Where(ch => ch != '-')
            .ToArray())
            .Trim()
            .ToUpperInvariant();

        var normalizedPrefix = WellaliaShortLicenseKeyCodec.NormalizePrefix(prefix);
        if (!normalized.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var raw = DecodeBase32(normalized[normalizedPrefix.Length..]);
            if (raw.Length < 3)
            {
                return false;
            }

            var payloadLength = (raw[0] << 8) | raw[1];
            // Rejects a zero length and any length that leaves no room after the two header bytes.
            // A length of exactly raw.Length - 2 passes here but gives an empty signature, which
            // is caught below.
            if (payloadLength <= 0 || payloadLength >= raw.Length - 1)
            {
                return false;
            }

            var payloadBytes = raw.Skip(2).Take(payloadLength).ToArray();
            var signatureBytes = raw.Skip(payloadLength + 2).ToArray();
            if (signatureBytes.Length == 0)
            {
                return false;
            }

            licenseFile = new WellaliaSignedLicenseFile(
                Convert.ToBase64String(payloadBytes),
                Convert.ToBase64String(signatureBytes));
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static bool TryDecodeLegacy(string normalized, out WellaliaSignedLicenseFile? licenseFile)
    {
        licenseFile = null;
        // Expects exactly three parts: prefix, payload and signature. Empty segments are dropped,
        // so a doubled dot still yields three parts.
        var parts = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 3 || !string.Equals(parts[0], LegacyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            licenseFile = new WellaliaSignedLicenseFile(
                Convert.ToBase64String(DecodeBase64Url(parts[1])),
                Convert.ToBase64String(DecodeBase64Url(parts[2])));
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string FormatGrouped(string value) =>
        string.Join("-", value.Chunk(4).Select(chunk => new string(chunk)));

    /// <summary>
    /// Shifts each byte into an accumulator and emits one symbol per 5 bits, most significant
    /// first. Leftover bits are padded with zeros into one last symbol. Two bytes (16 bits) give
    /// three full symbols plus one padded symbol, four in all, with no '=' padding.
    /// </summary>
    private static string EncodeBase32(byte[] bytes)
    {
        var output = new List<char>((bytes.Length * 8 + 4) / 5);
        var buffer = 0;
        var bits = 0;

        foreach (var value in bytes)
        {
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5)
            {
                output.Add(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }

        if (bits > 0)
        {
            output.Add(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        }

        return new string(output.ToArray());
    }

    /// <summary>
    /// Reverses EncodeBase32: each symbol adds 5 bits, and a byte is emitted once 8 bits are held.
    /// Trailing bits below 8 are the encoder's zero padding and are dropped, so four symbols (20
    /// bits) give back two bytes. A character outside the alphabet throws FormatException, which
    /// TryDecode catches.
    /// </summary>
    private static byte[] DecodeBase32(string value)
    {
        var output = new List<byte>(value.Length * 5 / 8);
        var buffer = 0;
        var bits = 0;

        foreach (var ch in value)
        {
            var index = Base32Alphabet.IndexOf(ch);
            if (index < 0)
            {
                throw new FormatException("Serial key contains invalid characters.");
            }

            buffer = (buffer << 5) | index;
            bits += 5;
            if (bits >= 8)
            {
                output.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }

        return output.ToArray();
    }

    /// <summary>
    /// Converts Base64url to standard Base64 and restores '=' padding up to a multiple of four; a
    /// 10-character part gets two '='.
    /// </summary>
    private static byte[] DecodeBase64Url(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        normalized = normalized.PadRight(normalized.Length + ((4 - normalized.Length % 4) % 4), '=');
        return Convert.FromBase64String(normalized);
    }
}
