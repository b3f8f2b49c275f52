/*
 * Backs the sign-in window. It fills the account list from the database, signs an account in
 * through the auth service, and runs the two-step administrator recovery: the licence server first
 * sends a code, then confirms it before the password is changed locally. All three actions read
 * the shared Username property and trim it at the start. Each reports through SetStatus and holds
 * IsBusy while it awaits. A code request has to come before ApplyAdminRecoveryAsync, and a
 * cooldown store spaces those requests out across calls.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Madrasati.Data;
using Madrasati.Services.Auth;
using Madrasati.Services.Licensing;
using Madrasati.WPF.Helpers;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Madrasati.WPF.ViewModels;

public partial class LoginViewModel : ViewModelBase
{
    private readonly IAuthService _authService;
    private readonly ILicenseService _licenseService;
    private readonly IAdminRecoveryCooldownService _recoveryCooldown;
    /// <summary>
    /// Read directly, without tracking, only to list the active accounts.
    /// </summary>
    private readonly AppDbContext _db;

    [ObservableProperty]
    private string _username = string.Empty;

    public LoginViewModel(
        IAuthService authService,
        ILicenseService licenseService,
        IAdminRecoveryCooldownService recoveryCooldown,
        AppDbContext db)
    {
        _authService = authService;
        _licenseService = licenseService;
        _recoveryCooldown = recoveryCooldown;
        _db = db;
    }

    /// <summary>
    /// Refilled in place on each load, so the bound list keeps the same collection instance.
    /// </summary>
    public ObservableCollection<LoginUserOption> Users { get; } = new();

    /// <summary>
    /// Lists the active accounts and puts the last signed-in name back, or the first account's.
    /// </summary>
    public async Task LoadUsersAsync()
    {
        var users = await _db.Users.AsNoTracking()
            .Where(user => user.IsActive)
            .OrderBy(user => user.DisplayName)
            .Select(user => new LoginUserOption(user.Username, user.DisplayName, user.Role))
            .ToListAsync();
        // Cleared only after the query has finished, so a query that throws leaves the old list as
        // it was.
        Users.Clear();
        foreach (var user in users)
            Users.Add(user);

        // The saved name is used even if that account is no longer active or listed. With no saved
        // name and no active accounts, the box is left empty.
        Username = await LoginPreferences.GetLastUsernameAsync() ?? Users.FirstOrDefault()?.Username ?? string.Empty;
    }

    /// <summary>
    /// Signs the typed account in as the program's current user and remembers its name. True when
    /// the password matched.
    /// </summary>
    public async Task<bool> LoginAsync(string password)
    {
        // Only the name is trimmed; the password is passed exactly as typed, spaces included.
        var username = Username.Trim();
        if (username.Length == 0 || string.IsNullOrEmpty(password))
        {
            SetStatus(LocalizationManager.Get("Login_Required"), false);
            return false;
        }

        IsBusy = true;
        try
        {
            // A null result means the name or the password did not match.
            var user = await _authService.LoginAsync(username, password);
            if (user is null)
            {
                SetStatus(LocalizationManager.Get("Login_Failed"), false);
                return false;
            }

            await LoginPreferences.SaveLastUsernameAsync(user.Username);
            return true;
        }
        catch (Exception ex)
        {
            // An exception shows the same message as a wrong password, so the window cannot tell
            // the two apart; the detail is only in the log.
            Log.Warning(ex, "Sign-in failed");
            SetStatus(LocalizationManager.Get("Login_Failed"), false);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks the licence server to e-mail a reset code for the typed administrator account. The
    /// local cooldown (and any wait the server asks for) spaces out the requests.
    /// </summary>
    public async Task RequestAdminRecoveryCodeAsync(bool showSuccessMessage = true)
    {
        var username = Username.Trim();
        if (username.Length == 0)
        {
            SetStatus(LocalizationManager.Get("AdminRecovery_UsernameRequired"), false);
            return;
        }

        IsBusy = true;
        try
        {
            var (canAttempt, secondsRemaining, _) = await _recoveryCooldown.GetStatusAsync();
            if (!canAttempt)
            {
                SetStatus(string.Format(LocalizationManager.Get("AdminRecovery_Wait"), secondsRemaining), false);
                return;
            }

            // The attempt is recorded before the server is called, so a request that throws or is
            // refused still counts toward the cooldown.
            await _recoveryCooldown.RecordAttemptAsync();
            var result = await _licenseService.RequestAppAdminRecoveryAsync(username, language: LocalizationManager.CurrentLanguageCode);
            // A null or zero RetryAfterSeconds fails this pattern, so only a positive wait from
            // the server extends the local cooldown. That wait is applied whether or not the
            // request was accepted.
            if (result.RetryAfterSeconds is > 0)
            {
                await _recoveryCooldown.ApplyServerCooldownAsync(result.RetryAfterSeconds.Value);
            }

            if (!result.IsAccepted)
            {
                SetStatus(result.Message, false);
                return;
            }

            // With showSuccessMessage false, the status is cleared but still marked as a success.
            SetStatus(showSuccessMessage ? LocalizationManager.Get("AdminRecovery_CodeSent") : string.Empty, true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Admin recovery request failed");
            SetStatus(LocalizationManager.Get("AdminRecovery_RequestFailed"), false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Checks the code with the licence server, then sets the new password locally. True when the
    /// password was changed.
    /// </summary>
    public async Task<bool> ApplyAdminRecoveryAsync(string otpCode, string newPassword)
    {
        var username = Username.Trim();
        if (username.Length == 0)
        {
            SetStatus(LocalizationManager.Get("AdminRecovery_UsernameRequired"), false);
            return false;
        }

        // Only the length is checked here; whether the six characters form a valid code is left to
        // the server.
        if (otpCode.Length != 6)
        {
            SetStatus(LocalizationManager.Get("AdminRecovery_InvalidCode"), false);
            return false;
        }

        if (string.IsNullOrWhiteSpace(newPassword))
        {
            SetStatus(LocalizationManager.Get("AdminRecovery_PasswordRequired"), false);
            return false;
        }

        IsBusy = true;
        try
        {
            // The server must accept the code before anything changes locally. If the local reset
            // then fails, the server has already accepted the code and the user sees the
            // reset-failed message.
            var applied = await _licenseService.ApplyAppAdminRecoveryAsync(username, otpCode);
            if (!applied.IsApplied)
            {
                SetStatus(applied.Message, false);
                return false;
            }

            if (!await _authService.ResetPasswordByUsernameAsync(username, newPassword))
            {
                SetStatus(LocalizationManager.Get("AdminRecovery_ResetFailed"), false);
                return false;
            }

            // The cooldown is cleared only after both the server step and the local reset have
            // succeeded.
            await _recoveryCooldown.ResetAsync();
            SetStatus(LocalizationManager.Get("AdminRecovery_PasswordReset"), true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Admin recovery apply failed");
            SetStatus(LocalizationManager.Get("AdminRecovery_ResetFailed"), false);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
