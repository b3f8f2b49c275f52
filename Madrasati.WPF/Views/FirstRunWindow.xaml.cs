/*
 * Collects the school details and the first administrator account, then, in order, saves the
 * settings, creates an Admin user and marks setup complete. Any failed step leaves the window open
 * with a message in StatusText.
 */
using System.Windows;
using Madrasati.Domain.Enums;
using Madrasati.Services.Auth;
using Madrasati.Services.Settings;
using Madrasati.WPF.Helpers;
using Serilog;

namespace Madrasati.WPF.Views;

/// <summary>
/// The first start of a new school: its name and the first administrator account. It closes with
/// true once setup is marked complete.
/// </summary>
public partial class FirstRunWindow : Window
{
    private readonly ISettingsService _settingsService;
    private readonly IAuthService _authService;

    public FirstRunWindow(ISettingsService settingsService, IAuthService authService)
    {
        _settingsService = settingsService;
        _authService = authService;
        InitializeComponent();
    }

    private async void Finish_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        // The school name, username and password are required; the Arabic name, principal and
        // display name may be empty. The username is trimmed before the check, so one made of
        // spaces counts as empty. The password is not trimmed.
        if (string.IsNullOrWhiteSpace(SchoolNameBox.Text) || username.Length == 0 || PasswordBox.Password.Length == 0)
        {
            StatusText.Text = LocalizationManager.Get("FirstRun_Required");
            return;
        }

        if (PasswordBox.Password != ConfirmPasswordBox.Password)
        {
            StatusText.Text = LocalizationManager.Get("FirstRun_PasswordMismatch");
            return;
        }

        // The window is disabled while the awaits run, so a second click cannot start setup twice.
        // The finally block enables it again on every path.
        IsEnabled = false;
        try
        {
            // The school is saved first, so a refused account can be retried with another name.
            var settings = await _settingsService.GetAsync();
            settings.SchoolName = SchoolNameBox.Text.Trim();
            settings.SchoolNameAr = SchoolNameArBox.Text.Trim();
            settings.PrincipalName = PrincipalBox.Text.Trim();
            await _settingsService.SaveAsync(settings);

            // A blank display name falls back to the trimmed username.
            var displayName = string.IsNullOrWhiteSpace(DisplayNameBox.Text) ? username : DisplayNameBox.Text.Trim();
            if (!await _authService.CreateUserAsync(username, PasswordBox.Password, displayName, UserRole.Admin))
            {
                StatusText.Text = LocalizationManager.Get("FirstRun_AdminFailed");
                return;
            }

            // Setup is marked complete only once the admin account exists. A refused or failed
            // account leaves setup unfinished, and the window stays open.
            await _settingsService.MarkSetupCompleteAsync();
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "First-run setup failed");
            // The exception's own message is shown as it is; the full exception goes to the log.
            StatusText.Text = ex.Message;
        }
        finally
        {
            IsEnabled = true;
        }
    }
}
