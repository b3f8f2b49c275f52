/*
 * Tests the licence library's static rules against a fixed UTC clock, one licence record and a
 * secret drawn once per run. The clock guard and the block store read and write small state files,
 * and xUnit makes a new instance for each test, so each test gets its own temporary folder that is
 * deleted in Dispose. The codec, key and policy tests work only in memory and check that bad input
 * is refused, by a false result or an exception, and never accepted.
 */
using System.Text;
using Wellalia.Licensing;

namespace Wellalia.Licensing.Tests;

/// <summary>
/// The rules the licence jobs rest on. The state-file password is random per run and the payload
/// below is an unsigned in-memory record, so nothing here can pass a licence check.
/// </summary>
public sealed class LicensingRulesTests : IDisposable
{
    private static readonly string Secret = Guid.NewGuid().ToString("N");
    /// <summary>
    /// A fixed instant keeps the hour offsets below exact, so the outcomes do not depend on when
    /// the run happens.
    /// </summary>
    private static readonly DateTime Now = new(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The licence is issued one day before Now, which is the time the block-store test later
    /// checks against.
    /// </summary>
    private static readonly WellaliaLicensePayload License = new(
        "LIC-1", "MDRS", "School", "Standard", "MACHINE-1", Now.AddDays(-1), null, 1, []);

    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("wellalia-rules-");

    public void Dispose() => _folder.Delete(recursive: true);

    private string StatePath => Path.Combine(_folder.FullName, "state.bin");

    [Fact]
    public async Task Clock_guard_refuses_a_clock_set_back_past_the_tolerance_or_before_issue()
    {
        // The first call finds no state file and records Now as the last time seen.
        Assert.True((await WellaliaClockRollbackGuard.ValidateAndUpdateAsync(StatePath, License, "MACHINE-1", Secret, Now)).IsValid);
        // Five hours back from the recorded Now still passes, and seven hours back fails just
        // below, so the tolerance lies between the two.
        Assert.True((await WellaliaClockRollbackGuard.ValidateAndUpdateAsync(StatePath, License, "MACHINE-1", Secret, Now.AddHours(-5))).IsValid);

        var rolledBack = await WellaliaClockRollbackGuard.ValidateAndUpdateAsync(StatePath, License, "MACHINE-1", Secret, Now.AddHours(-7));
        Assert.False(rolledBack.IsValid);
        Assert.Contains("rollback", rolledBack.Message);

        // A new state file has no recorded time, so this refusal can only come from the clock
        // reading seven hours before IssuedOnUtc.
        var beforeIssue = await WellaliaClockRollbackGuard.ValidateAndUpdateAsync(
            Path.Combine(_folder.FullName, "other.bin"), License, "MACHINE-1", Secret, License.IssuedOnUtc.AddHours(-7));
        Assert.False(beforeIssue.IsValid);
    }

    [Fact]
    public async Task Server_block_store_keeps_durable_denials_only_until_a_newer_licence()
    {
        // A network failure counts as transient, so the store writes nothing, as the next assert
        // shows.
        await WellaliaLicenseBlockStore.BlockAsync(StatePath, "MDRS", "MACHINE-1", "KEY-1", "LIC-1",
            WellaliaOnlineLicenseFailureReason.NetworkUnavailable, "offline", Secret, blockedOnUtc: Now);
        Assert.False(File.Exists(StatePath));

        await WellaliaLicenseBlockStore.BlockAsync(StatePath, "MDRS", "MACHINE-1", "KEY-1", "LIC-1",
            WellaliaOnlineLicenseFailureReason.Revoked, "License revoked.", Secret, blockedOnUtc: Now);
        // The last argument is the time being checked. Issue time (Now minus one day) is not after
        // the block time (Now), so the revocation still applies.
        var blocked = await WellaliaLicenseBlockStore.ValidateAsync(StatePath, "MDRS", "MACHINE-1", "KEY-1", "LIC-1", Secret, Now.AddDays(-1));
        Assert.True(blocked.IsBlocked);
        Assert.Equal(WellaliaOnlineLicenseFailureReason.Revoked, blocked.State!.Reason);

        // A time one minute after the block is treated as a newer licence, and the stored denial
        // no longer applies.
        Assert.False((await WellaliaLicenseBlockStore.ValidateAsync(StatePath, "MDRS", "MACHINE-1", "KEY-1", "LIC-1", Secret, Now.AddMinutes(1))).IsBlocked);
        // A file that cannot be read with this secret counts as blocked, not as clear.
        Assert.True((await WellaliaLicenseBlockStore.ValidateAsync(StatePath, "MDRS", "MACHINE-1", "KEY-1", "LIC-1", "wrong secret")).IsBlocked);
    }

    [Fact]
    public void Encrypted_state_files_hide_their_content_and_refuse_a_wrong_secret_or_a_changed_byte()
    {
        var bytes = WellaliaEncryptedFileCodec.Protect(License, Secret);

        // The licence id must not appear as plain text anywhere in the protected bytes.
        Assert.DoesNotContain("LIC-1", Encoding.UTF8.GetString(bytes));
        Assert.Equal(License.LicenseId, WellaliaEncryptedFileCodec.Unprotect<WellaliaLicensePayload>(bytes, Secret)!.LicenseId);
        Assert.ThrowsAny<Exception>(() => WellaliaEncryptedFileCodec.Unprotect<WellaliaLicensePayload>(bytes, "wrong secret"));
        // Flipping one bit of the last byte must make Unprotect throw rather than return changed
        // data.
        bytes[^1] ^= 1;
        Assert.ThrowsAny<Exception>(() => WellaliaEncryptedFileCodec.Unprotect<WellaliaLicensePayload>(bytes, Secret));
        Assert.Throws<InvalidOperationException>(() => WellaliaEncryptedFileCodec.Protect(License, ""));
    }

    [Fact]
    public void Malformed_serial_and_short_keys_are_rejected_without_throwing()
    {
        // Each key is passed as the assert message, so a failure names the input that caused it.
        foreach (var key in new[] { "", "MDRS", "XXXX-ABCD-EFGH", "MDRS-ABC1-!!!!", "MDRS-AA", "MDRS1.not base64!.x", "MDRS1.only-two" })
        {
            Assert.False(WellaliaSerialKeyCodec.TryDecode(key, "MDRS", out _), key);
            Assert.False(WellaliaShortLicenseKeyCodec.TryDecode(key, new("MDRS", "Madrasati", "MDRS"), "MACHINE-1", Secret, out _), key);
        }
    }

    [Fact]
    public void Read_only_opening_follows_server_expiry_and_revocation_but_not_suspension()
    {
        // FailureCode carries the enum member's name, in the form a server denial uses.
        bool CanOpen(string failureCode) => WellaliaReadOnlyLicensePolicy.CanOpenLocalWorkspace(
            new WellaliaLicenseValidationResult(false, "denied", License, FailureCode: failureCode), "MDRS", "MACHINE-1", Now);

        Assert.True(CanOpen(nameof(WellaliaOnlineLicenseFailureReason.Expired)));
        Assert.True(CanOpen(nameof(WellaliaOnlineLicenseFailureReason.Revoked)));
        Assert.False(CanOpen(nameof(WellaliaOnlineLicenseFailureReason.Suspended)));
    }
}
