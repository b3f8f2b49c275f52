/*
 * Runs the licence service against a licence server started inside the test process, with no
 * signing key or licence installed. As a result, every request to the server is refused and every
 * local check fails. InitializeAsync points the activation URL and the data home at that server
 * and at a fresh temporary folder, then builds a container with the data layer and the services.
 * DisposeAsync takes these down and restores the environment; because the environment is
 * process-wide, this class runs alone. Each test checks result objects, the files left in the
 * licence folder and the shared read-only access state.
 */
using LicenseServer;
using Madrasati.Data;
using Madrasati.Domain.Licensing;
using Madrasati.Services.Auth;
using Madrasati.Services.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Wellalia.Licensing;

namespace Madrasati.Services.Tests;

/// <summary>
/// The licensing jobs through the container, against the licence-server stand-in started in this
/// process. Settings point the program at it; the licence state lives in a data folder of this
/// test's own (no other test runs meanwhile). No key or licence is made, so every check stays in
/// force. The library serves a local address on port 5088 only.
/// </summary>
[Collection(AppDataAloneCollection.Name)]
public sealed class LicensingTests : IAsyncLifetime
{
    /// <summary>
    /// These are the environment variables that a test here may set, and DisposeAsync clears each
    /// one. XDG_DATA_HOME is absent because it is restored to its earlier value instead of being
    /// cleared.
    /// </summary>
    private static readonly string[] Settings =
    [
        "WELLALIA_LICENSE_ACTIVATION_URL", "WELLALIA_ALLOW_LOCAL_SERVER",
        LicenseService.CustomerPortalUrlSetting, LicenseService.SupportEmailSetting, LicenseService.SupportPhoneSetting,
        LicenseService.SupportWhatsAppSetting, LicenseService.SupportWhatsAppUrlSetting, LicenseService.SupportWebsiteSetting,
    ];

    /// <summary>
    /// Read when the instance is built, before InitializeAsync replaces it, so DisposeAsync can put
    /// back whatever the process had.
    /// </summary>
    private readonly string? _sharedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty folder, which is
    /// deleted recursively on dispose.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("madrasati-licensing-");
    /// <summary>
    /// Set in InitializeAsync; null! only silences the nullable warning until then.
    /// </summary>
    private WebApplication _server = null!;
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        // OnlineActivationEndpoint is expected to equal exactly this URL.
        Environment.SetEnvironmentVariable("WELLALIA_LICENSE_ACTIVATION_URL", LicenseServerStandIn.DefaultUrl + "/api/licensing/activate");
        Environment.SetEnvironmentVariable("WELLALIA_ALLOW_LOCAL_SERVER", "1");
        // Changed before the container is built, so the services see the test folder as their data
        // home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder.FullName);
        _server = await LicenseServerStandIn.StartAsync(LicenseServerStandIn.DefaultUrl);
        // The database file goes into the same folder, so the recursive delete removes it too.
        _services = new ServiceCollection()
            .AddDataLayer(Path.Combine(_folder.FullName, "madrasati.db"))
            .AddServices()
            .BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        // The container is disposed before the folder is deleted, so the services release what
        // they hold first; the server stops after them.
        await _services.DisposeAsync();
        await _server.DisposeAsync();
        // Clears the activation setting, the local-server setting and the support settings,
        // including any set by the support-contact test, so that later tests do not see them.
        foreach (var setting in Settings)
            Environment.SetEnvironmentVariable(setting, null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _sharedDataHome);
        _folder.Delete(recursive: true);
    }

    /// <summary>
    /// Each access asks the container for the service again.
    /// </summary>
    private ILicenseService Licensing => _services.GetRequiredService<ILicenseService>();

    private ILicenseAccessState AccessState => _services.GetRequiredService<ILicenseAccessState>();

    [Fact]
    public async Task Start_up_validation_without_a_licence_is_LicenseMissing_and_leaves_the_data_read_only()
    {
        // With no licence file, validation fails without the expired flag and moves the shared
        // access state to read-only with the same LicenseMissing reason.
        var result = await Licensing.ValidateCurrentLicenseAsync();

        Assert.False(result.IsValid);
        Assert.False(result.IsExpiredReadOnly);
        Assert.Equal("LicenseMissing", result.Message);
        Assert.True(AccessState.IsReadOnly);
        Assert.Equal("LicenseMissing", AccessState.Reason);
    }

    [Fact]
    public async Task Online_activation_is_refused_and_stores_nothing_and_with_the_server_stopped_fails_as_unreachable()
    {
        // The endpoint comes from the activation URL setting, and the running server makes it
        // available.
        Assert.Equal(new Uri(LicenseServerStandIn.DefaultUrl + "/api/licensing/activate"), Licensing.OnlineActivationEndpoint);
        Assert.True(await Licensing.IsOnlineActivationAvailableAsync());

        // The server refuses the key. The result carries the server's own refusal text, and no
        // licence file is written.
        var refused = await Licensing.ActivateOnlineAsync("MDRS-AAAA-BBBB-CCCC");

        Assert.False(refused.IsValid);
        Assert.Equal(LicenseServerStandIn.RefusalMessage("activation"), refused.Message);
        Assert.False(File.Exists(Licensing.LicensePath));

        // With the server stopped, availability turns false and activation fails without a reply.
        await _server.StopAsync();
        Assert.False(await Licensing.IsOnlineActivationAvailableAsync());
        var unreachable = await Licensing.ActivateOnlineAsync("MDRS-AAAA-BBBB-CCCC");

        Assert.False(unreachable.IsValid);
        // The failure message alone is placed in a response whose other fields are empty. The
        // library then classifies it as NetworkUnavailable, which shows the message marks a
        // network failure rather than a refusal.
        Assert.Equal(WellaliaOnlineLicenseFailureReason.NetworkUnavailable, new WellaliaOnlineActivationResponse(false, unreachable.Message, null, null, null, null, null).FailureReason);
        Assert.False(File.Exists(Licensing.LicensePath));
    }

    [Fact]
    public async Task A_licence_file_with_a_bad_signature_and_a_malformed_serial_key_are_refused()
    {
        // A licence file of the expected shape: a Base64 payload naming the product and an offline
        // grant, plus a 256-byte signature.
        var badlySigned = new WellaliaSignedLicenseFile(
            Convert.ToBase64String("{\"productCode\":\"MADRASATI\",\"managementMode\":\"OfflineGrant\"}"u8),
            Convert.ToBase64String(new byte[256]));
        var file = Path.Combine(_folder.FullName, "import.json");
        // In the $$ raw string, single braces are literal JSON and double braces are the
        // interpolation holes.
        await File.WriteAllTextAsync(file, $$"""{"payload":"{{badlySigned.Payload}}","signature":"{{badlySigned.Signature}}"}""");

        var imported = await Licensing.InstallLicenseAsync(file);
        // The same signed file is encoded as a serial key with the MDRS prefix, so both install
        // routes are tried on one file.
        var serial = await Licensing.InstallSerialKeyAsync(WellaliaSerialKeyCodec.Encode(badlySigned, "MDRS"));
        var malformed = await Licensing.InstallSerialKeyAsync("MDRS-NOT-A-SERIAL-KEY");

        Assert.False(imported.IsValid);
        // Both routes report the missing product signing key, because no key is configured in
        // these tests.
        Assert.Equal("Product public signing key is missing.", imported.Message);
        Assert.False(serial.IsValid);
        Assert.Equal("Product public signing key is missing.", serial.Message);
        Assert.False(malformed.IsValid);
        Assert.False(File.Exists(Licensing.LicensePath));
        // No serial-* file is left in the licence folder after the refused serial keys.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Licensing.LicensePath)!, "serial-*"));
    }

    [Fact]
    public async Task Account_sign_in_sign_up_verification_and_password_reset_are_refused_with_the_servers_message()
    {
        // Each account call is refused with a message naming its own operation. Sign-in, sign-up
        // and verification report IsValid, while the two reset calls report IsAccepted.
        var signIn = await Licensing.SignInAccountAsync("head@school.example", "secret", "en");
        var signUp = await Licensing.SignUpAccountAsync("Head", "head@school.example", "secret", "", "MA", "en");
        var verify = await Licensing.VerifyAccountEmailAsync("head@school.example", "secret", "123456", "en");
        var resetRequest = await Licensing.RequestAccountPasswordResetAsync("head@school.example", "en");
        var resetApply = await Licensing.ApplyAccountPasswordResetAsync("head@school.example", "123456", "new secret", "en");

        Assert.Equal((false, LicenseServerStandIn.RefusalMessage("account sign-in")), (signIn.IsValid, signIn.Message));
        Assert.Equal((false, LicenseServerStandIn.RefusalMessage("account sign-up")), (signUp.IsValid, signUp.Message));
        Assert.Equal((false, LicenseServerStandIn.RefusalMessage("e-mail verification")), (verify.IsValid, verify.Message));
        Assert.Equal((false, LicenseServerStandIn.RefusalMessage("password reset request")), (resetRequest.IsAccepted, resetRequest.Message));
        Assert.Equal((false, LicenseServerStandIn.RefusalMessage("password reset")), (resetApply.IsAccepted, resetApply.Message));
        // None of the refused account calls writes a licence file.
        Assert.False(File.Exists(Licensing.LicensePath));
    }

    [Fact]
    public async Task Admin_recovery_passes_the_growing_cooldown_is_refused_by_the_server_and_a_second_request_is_held_back()
    {
        // Recovery sends the installed key, so one is written first.
        await InstallUnacceptedKeyAsync();
        var cooldown = _services.GetRequiredService<IAdminRecoveryCooldownService>();
        // Attempts are cleared before the test and again in finally, so a failed assertion leaves
        // no recorded attempts behind.
        await cooldown.ResetAsync();
        try
        {
            // Nothing has been recorded yet, so a request is allowed.
            var (allowed, _, _) = await cooldown.GetStatusAsync();
            Assert.True(allowed);
            // Recording an attempt returns the wait, in seconds, before the next one is allowed.
            var (_, firstWait, _) = await cooldown.RecordAttemptAsync();
            var request = await Licensing.RequestAppAdminRecoveryAsync("admin", language: "fr");

            Assert.False(request.IsAccepted);
            Assert.Equal(LicenseServerStandIn.RefusalMessage("administrator recovery request"), request.Message);
            // Right after the attempt the wait is still running, so between one second and the
            // whole first wait remains.
            var (allowedAgain, remaining, _) = await cooldown.GetStatusAsync();
            Assert.False(allowedAgain);
            Assert.InRange(remaining, 1, firstWait);
            // A second attempt gets a longer wait, and the attempt count reaches 2.
            var (_, secondWait, attempts) = await cooldown.RecordAttemptAsync();
            Assert.True(secondWait > firstWait, $"{secondWait} s after {firstWait} s");
            Assert.Equal(2, attempts);

            // Applying a recovery code is refused by the server as well.
            var applied = await Licensing.ApplyAppAdminRecoveryAsync("admin", "123456");
            Assert.False(applied.IsApplied);
            Assert.Equal(LicenseServerStandIn.RefusalMessage("administrator recovery code"), applied.Message);
        }
        finally
        {
            await cooldown.ResetAsync();
        }
    }

    [Fact]
    public async Task No_update_is_offered()
    {
        // The server offers no version, so no update is available and Version stays null.
        var update = await Licensing.CheckForUpdateAsync();

        Assert.False(update.UpdateAvailable);
        Assert.Equal("No update is available.", update.Message);
        Assert.Null(update.Version);
    }

    [Fact]
    public async Task An_update_event_reaches_the_server_and_its_refusal_is_logged_not_thrown()
    {
        var log = Path.Combine(_folder.FullName, "update-event.log");
        // Replaces the global logger with one that writes to a file in the test folder.
        Log.Logger = new LoggerConfiguration().WriteTo.File(log).CreateLogger();
        try
        {
            // The server refuses the event, and the call completes without throwing.
            await Licensing.ReportUpdateEventAsync(await Licensing.CheckForUpdateAsync(), "UpdateDownloadFailed", "The download failed.");
        }
        finally
        {
            // Closing in finally flushes the file before it is read below and ends the file logger
            // even if the call throws.
            await Log.CloseAndFlushAsync();
        }

        // The refusal text reached the log.
        Assert.Contains(LicenseServerStandIn.RefusalMessage("update event"), await File.ReadAllTextAsync(log));
    }

    [Fact]
    public async Task Unregistering_removes_the_licence_files_and_resets_the_state()
    {
        await InstallUnacceptedKeyAsync();
        // Three state files of one byte each are placed next to the licence file, so uninstalling
        // has something to remove.
        var stateFiles = new[] { "license-online-check.bin", "license-server-block.bin", "license-clock-guard.bin" }
            .Select(name => Path.Combine(Path.GetDirectoryName(Licensing.LicensePath)!, name)).ToArray();
        foreach (var path in stateFiles)
            await File.WriteAllBytesAsync(path, [1]);
        // The installed key does not validate.
        Assert.False((await Licensing.ValidateCurrentLicenseAsync()).IsValid);

        await Licensing.UninstallLicenseAsync();

        // Each state file and the licence file itself must be gone; the path serves as the failure
        // message.
        Assert.All(stateFiles.Append(Licensing.LicensePath), path => Assert.False(File.Exists(path), path));
        // After uninstalling, the access state is read-only for a missing licence, as it is at
        // start-up.
        Assert.True(AccessState.IsReadOnly);
        Assert.Equal("LicenseMissing", AccessState.Reason);
    }

    [Fact]
    public async Task The_machine_code_is_this_computers_and_support_contacts_and_portal_come_from_settings()
    {
        // The machine code is the library's code for this computer.
        Assert.Equal(WellaliaMachineCode.Current(), Licensing.MachineCode);
        // With no settings, the portal address and support e-mail are empty strings.
        Assert.Equal("", Licensing.CustomerPortalUrl);
        Assert.Equal("", (await Licensing.GetSupportContactInfoAsync()).SupportEmail);

        // The settings are read on each call, so values set now show up without rebuilding the
        // container.
        Environment.SetEnvironmentVariable(LicenseService.CustomerPortalUrlSetting, "https://portal.school.example/");
        Environment.SetEnvironmentVariable(LicenseService.SupportEmailSetting, "help@school.example");
        Environment.SetEnvironmentVariable(LicenseService.SupportPhoneSetting, "+212 500 000 000");
        Environment.SetEnvironmentVariable(LicenseService.SupportWhatsAppSetting, "+212 600 000 000");
        Environment.SetEnvironmentVariable(LicenseService.SupportWhatsAppUrlSetting, "https://wa.school.example/212600000000");
        Environment.SetEnvironmentVariable(LicenseService.SupportWebsiteSetting, "https://school.example/");

        Assert.Equal("https://portal.school.example/", Licensing.CustomerPortalUrl);
        // The first field is the product code, which does not come from any setting.
        Assert.Equal(
            new SupportContactInfo("MADRASATI", "help@school.example", "+212 500 000 000", "+212 600 000 000", "https://wa.school.example/212600000000", "https://school.example/"),
            await Licensing.GetSupportContactInfoAsync());
    }

    /// <summary>
    /// The library's installed state holding a key that no check accepts, as after an activation
    /// whose licence no longer validates; administrator recovery sends the installed key.
    /// </summary>
    private Task InstallUnacceptedKeyAsync()
        => File.WriteAllTextAsync(Licensing.LicensePath, """{"activationKey":"MDRS-AAAA-BBBB-CCCC","installedOnUtc":"2026-01-01T00:00:00Z","licenseFile":null}""");
}
