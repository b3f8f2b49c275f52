// A stand-in for the licence server, which cannot be had; it always refuses (see Program.cs).
using Wellalia.Licensing;

namespace LicenseServer;

/// <summary>
/// Builds the stand-in. Paths are those of WellaliaOnlineActivationClient, under /api/licensing/;
/// each request body is read as its record and each answer is the matching response record.
/// </summary>
public static class LicenseServerStandIn
{
    public const string DefaultUrl = "http://127.0.0.1:5088";

    private static readonly IReadOnlyDictionary<string, string> RefusedStatus = new Dictionary<string, string> { ["status"] = "refused" };

    /// <summary>
    /// The words "refused" let WellaliaOnlineFailureClassifier read every denial as Refused.
    /// </summary>
    public static string RefusalMessage(string operation)
        => $"The licence server refused the {operation}: this stand-in grants no licence, account or code.";

    /// <summary>
    /// Builds and starts the stand-in on the given address, for tests that need no separate process.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string url = DefaultUrl)
    {
        var app = Build(["--urls", url]);
        await app.StartAsync();
        return app;
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        var app = builder.Build();

        var api = app.MapGroup("/api/licensing");
        api.MapGet("health", () => Results.Ok(new { status = "ok" }));
        api.MapPost("activate", (WellaliaOnlineActivationRequest request)
            => new WellaliaOnlineActivationResponse(false, RefusalMessage("activation"), null, null, request.LicenseKey, null, RefusedStatus));
        api.MapPost("status", (WellaliaOnlineLicenseStatusRequest request)
            => new WellaliaOnlineLicenseStatusResponse(false, RefusalMessage("licence status"), request.LicenseKey, null, RefusedStatus));
        api.MapPost("device-session/exchange", (WellaliaDeviceSessionExchangeRequest request)
            => new WellaliaDeviceSessionExchangeResponse(false, RefusalMessage("device session"), null, null));
        api.MapPost("account/trial", (WellaliaAppTrialSignupRequest request)
            => new WellaliaAppTrialSignupResponse(false, RefusalMessage("trial"), null, null, false, false, null, RefusedStatus));
        api.MapPost("account/signin", (WellaliaAppAccountSigninRequest request) => AccountRefusal("account sign-in"));
        api.MapPost("account/signup", (WellaliaAppAccountSignupRequest request) => AccountRefusal("account sign-up"));
        api.MapPost("account/verify-email", (WellaliaAppEmailVerificationRequest request) => AccountRefusal("e-mail verification"));
        api.MapPost("account/password-reset", (WellaliaAppPasswordResetRequest request)
            => new WellaliaAppPasswordResetResponse(false, RefusalMessage("password reset request"), false, false, null, RefusedStatus));
        api.MapPost("account/password-reset/confirm", (WellaliaAppPasswordResetConfirmRequest request)
            => new WellaliaAppPasswordResetResponse(false, RefusalMessage("password reset"), false, false, null, RefusedStatus));
        api.MapPost("admin-recovery", (WellaliaAppAdminRecoveryRequest request, string? language)
            => new WellaliaAppAdminRecoveryResponse(false, RefusalMessage("administrator recovery request"), string.Empty, "Refused"));
        api.MapPost("admin-recovery/apply", (WellaliaAppAdminRecoveryApplyRequest request)
            => new WellaliaAppAdminRecoveryApplyResponse(false, RefusalMessage("administrator recovery code"), null, "Refused"));
        api.MapPost("releases/check", (WellaliaReleaseCheckRequest request)
            => new WellaliaReleaseCheckResponse(false, "No update is available.", null, new Dictionary<string, string>()));
        api.MapPost("releases/event", (WellaliaReleaseEventRequest request)
            => new WellaliaReleaseEventResponse(false, RefusalMessage("update event")));
        CloudStorage.Map(api.MapGroup("cloud-backup"));
        return app;
    }

    private static WellaliaAppAccountAuthResponse AccountRefusal(string operation)
        => new(false, RefusalMessage(operation), null, null, null, null, null, false, false, false, false, null, RefusedStatus, FailureCode: "Refused");
}
