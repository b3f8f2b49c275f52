/*
 * Creates and checks short license keys tied to a machine: a four-character product prefix plus 12
 * symbols that hold a 60-bit value. The value packs a never-expires flag, an expiry as a day
 * offset from BaseDate, an edition code and a truncated HMAC-SHA256 keyed by a shared secret. The
 * MAC covers the product code, the machine code and those fields. The machine code itself is not
 * stored in the key. Decoding recomputes the MAC with the caller's machine code, so a key decodes
 * only with the same product, machine and secret. TryDecode reads the bits as the V2 layout first
 * and falls back to V1.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Wellalia.Licensing;

public static class WellaliaShortLicenseKeyCodec
{
    /// <summary>
    /// With 32 symbols, each key character carries 5 bits; I, O, 0 and 1 are not in the set.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// V2 uses the low 41 bits for the MAC and a 3-bit edition at bits 41-43. V1 uses 42 MAC bits
    /// and a 2-bit edition at bits 42-43. Both layouts share the flag at bit 59 and 15 expiry-day
    /// bits at bits 44-58.
    /// </summary>
    private const ulong V2MacMask = (1UL << 41) - 1;
    private const ulong V1MacMask = (1UL << 42) - 1;

    /// <summary>
    /// Day zero for the 15-bit expiry field; decoding adds the stored day count back onto it.
    /// </summary>
    private static readonly DateTime BaseDate = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static string Create(WellaliaProductProfile product, string machineCode, string edition, DateTime? expiresOnUtc, string sharedSecret)
    {
        var neverExpires = expiresOnUtc is null;
        var expiryDays = neverExpires ? 0 : GetExpiryDays(expiresOnUtc.Value);
        var editionCode = GetV2EditionCode(edition, neverExpires);
        // Example: edition "MONTHLY" expiring 30 days after BaseDate gives (30 << 44) | (1 << 41),
        // and the 41-bit MAC then fills bits 0-40.
        var dataBits = ((neverExpires ? 1UL : 0UL) << 59)
            | ((ulong)expiryDays << 44)
            | ((ulong)editionCode << 41);
        var mac = ComputeMac(product.ProductCode, machineCode, neverExpires, expiryDays, editionCode, sharedSecret, V2MacMask);
        var value = dataBits | mac;
        return NormalizePrefix(product.KeyPrefix) + "-" + FormatBody(value);
    }

    public static bool TryDecode(
        string key,
        WellaliaProductProfile product,
        string machineCode,
        string sharedSecret,
        out WellaliaShortLicenseKeyData? data)
    {
        data = null;
        var normalized = NormalizeKey(key);
        // Once NormalizeKey has dropped the hyphens, a valid key is 16 characters: the 4-character
        // prefix and a 12-character body.
        if (normalized.Length != 16 || !normalized.StartsWith(NormalizePrefix(product.KeyPrefix), StringComparison.Ordinal))
        {
            return false;
        }

        if (!TryDecodeBody(normalized[4..], out var value))
        {
            return false;
        }

        // The V1 layout is read only when the V2 reading of the same bits fails its MAC check.
        if (TryDecodeV2(value, product, machineCode, sharedSecret, out data))
        {
            return true;
        }

        return TryDecodeV1(value, product, machineCode, sharedSecret, out data);
    }

    private static bool TryDecodeV2(
        ulong value,
        WellaliaProductProfile product,
        string machineCode,
        string sharedSecret,
        out WellaliaShortLicenseKeyData? data)
    {
        data = null;

        var neverExpires = ((value >> 59) & 1UL) == 1UL;
        var expiryDays = (int)((value >> 44) & 0x7FFFUL);
        var editionCode = (int)((value >> 41) & 0x7UL);
        var actualMac = value & V2MacMask;
        var expectedMac = ComputeMac(product.ProductCode, machineCode, neverExpires, expiryDays, editionCode, sharedSecret, V2MacMask);
        if (actualMac != expectedMac)
        {
            return false;
        }

        var productCode = product.ProductCode;
        var machine = NormalizeMachine(machineCode);
        var editionName = GetV2EditionName(editionCode, neverExpires);
        // The expiry is midnight UTC of the day BaseDate plus the stored day count.
        DateTime? expiresOnUtc = neverExpires ? null : BaseDate.AddDays(expiryDays);
        data = new WellaliaShortLicenseKeyData(productCode, machine, editionName, expiresOnUtc);
        return true;
    }

    private static bool TryDecodeV1(
        ulong value,
        WellaliaProductProfile product,
        string machineCode,
        string sharedSecret,
        out WellaliaShortLicenseKeyData? data)
    {
        data = null;

        var neverExpires = ((value >> 59) & 1UL) == 1UL;
        var expiryDays = (int)((value >> 44) & 0x7FFFUL);
        var editionCode = (int)((value >> 42) & 0x3UL);
        var actualMac = value & V1MacMask;
        var expectedMac = ComputeMac(product.ProductCode, machineCode, neverExpires, expiryDays, editionCode, sharedSecret, V1MacMask);
        if (actualMac != expectedMac)
        {
            return false;
        }

        var productCode = product.ProductCode;
        var machine = NormalizeMachine(machineCode);
        var editionName = GetV1EditionName(editionCode, neverExpires);
        DateTime? expiresOnUtc = neverExpires ? null : BaseDate.AddDays(expiryDays);
        data = new WellaliaShortLicenseKeyData(productCode, machine, editionName, expiresOnUtc);
        return true;
    }

    /// <summary>
    /// Keeps the first four letters or digits, upper-cased, and pads the result to four characters
    /// with "X", so "ab-c" becomes "ABCX". Input with no letters or digits becomes the built-in
    /// four-character default. The serial key codec uses this too, so both key kinds share one
    /// prefix rule.
    /// </summary>
    public static string NormalizePrefix(string value)
    {
        var builder = new StringBuilder(4);
        foreach (var ch in value.Trim().ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
            }

            if (builder.Length == 4)
            {
                break;
            }
        }

        while (builder.Length < 4)
        {
            builder.Append(builder.Length == 0 ? "FIKR" : "X");
        }

        return builder.ToString();
    }

    private static int GetExpiryDays(DateTime expiresOnUtc)
    {
        // Date drops the time of day. The range check keeps the day count within the 15-bit field,
        // from 0 to 32767 days.
        var days = (int)(expiresOnUtc.ToUniversalTime().Date - BaseDate).TotalDays;
        if (days < 0 || days > short.MaxValue)
        {
            throw new InvalidOperationException("Expiry date is outside the short license key range.");
        }

        return days;
    }

    /// <summary>
    /// A never-expiring key always gets code 4. An unrecognized edition name maps to 0, which
    /// decodes as "Full".
    /// </summary>
    private static int GetV2EditionCode(string edition, bool neverExpires)
    {
        if (neverExpires)
        {
            return 4;
        }

        return edition.Trim().ToUpperInvariant() switch
        {
            "ONE_MONTH" or "1 MONTH" or "MONTHLY" => 1,
            "6 MONTH" or "SIX_MONTHS" or "SEMIANNUAL" or "6 MONTHS" => 2,
            "ONE_YEAR" or "STANDARD" or "1 YEAR" or "ANNUAL" or "PRO" => 3,
            "PERMANENT" or "FOREVER" or "LIFETIME" => 4,
            "TRIAL" or "3 DAYS TRIAL" or "3 DAY TRIAL" => 5,
            _ => 0
        };
    }

    private static string GetV2EditionName(int editionCode, bool neverExpires)
    {
        // The flag overrides the stored code, so a never-expiring key always reads as "Forever".
        if (neverExpires)
        {
            return "Forever";
        }

        return editionCode switch
        {
            1 => "1 month",
            2 => "6 months",
            3 => "1 year",
            4 => "Forever",
            5 => "Trial",
            _ => "Full"
        };
    }

    private static string GetV1EditionName(int editionCode, bool neverExpires)
    {
        if (neverExpires)
        {
            return "Forever";
        }

        return editionCode switch
        {
            1 => "Standard",
            2 => "Trial",
            3 => "Enterprise",
            _ => "Full"
        };
    }

    /// <summary>
    /// Computes HMAC-SHA256 over a pipe-separated string of the normalized product and machine
    /// codes, the flag as "True" or "False", the day count and the edition code. It reads the first
    /// 8 hash bytes big-endian and masks the result to 41 or 42 bits. Because of the normalization,
    /// case and punctuation in the machine code do not change the MAC.
    /// </summary>
    private static ulong ComputeMac(
        string productCode,
        string machineCode,
        bool neverExpires,
        int expiryDays,
        int editionCode,
        string sharedSecret,
        ulong macMask)
    {
        var input = $"{NormalizeMachine(productCode)}|{NormalizeMachine(machineCode)}|{neverExpires}|{expiryDays}|{editionCode}";
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(sharedSecret), Encoding.UTF8.GetBytes(input));
        ulong value = 0;
        for (var index = 0; index < 8; index++)
        {
            value = (value << 8) | hash[index];
        }

        return value & macMask;
    }

    /// <summary>
    /// Writes the low 60 bits as 12 symbols, least significant symbol last, and groups them 4-4-4;
    /// any higher bits are discarded.
    /// </summary>
    private static string FormatBody(ulong value)
    {
        Span<char> chars = stackalloc char[12];
        for (var index = chars.Length - 1; index >= 0; index--)
        {
            chars[index] = Alphabet[(int)(value & 31)];
            value >>= 5;
        }

        var raw = new string(chars);
        return raw[..4] + "-" + raw[4..8] + "-" + raw[8..12];
    }

    /// <summary>
    /// Rebuilds the 60-bit value one symbol at a time; 12 × 5 bits fits in a ulong, and any symbol
    /// outside Alphabet fails the decode.
    /// </summary>
    private static bool TryDecodeBody(string value, out ulong decoded)
    {
        decoded = 0;
        if (value.Length != 12)
        {
            return false;
        }

        foreach (var ch in value)
        {
            var index = Alphabet.IndexOf(ch);
            if (index < 0)
            {
                return false;
            }

            decoded = (decoded << 5) | (uint)index;
        }

        return true;
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so hyphens, spaces and letter case in a typed
    /// key are ignored.
    /// </summary>
    private static string NormalizeKey(string value) =>
        new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static string NormalizeMachine(string value) =>
        new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
