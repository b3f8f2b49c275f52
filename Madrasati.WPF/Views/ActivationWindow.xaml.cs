/*
 * Each button first checks its form fields locally; Check shows the message of the first invalid
 * field and stops there. The licence service call is then passed to RunAsync, which disables the
 * window while the call runs. A valid result closes the window with true. Account calls also pass
 * the email and password. When the service asks for an e-mailed code, these are kept in
 * _awaitingVerification and the verification panel is shown, so Verify_Click can resend them with
 * the code. The _reconnect flag switches every account call to its reconnect form.
 */
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using Madrasati.Services.Licensing;
using Madrasati.WPF.Helpers;
using Madrasati.WPF.Views.Activation;
using Microsoft.Win32;
using PhoneNumbers;
using Serilog;

namespace Madrasati.WPF.Views;

/// <summary>
/// Activates the program through an account (sign-in, or sign-up with an e-mailed code), a licence
/// key, a licence file or a serial key. In reconnect mode only the account part is shown, and it
/// signs the licence's account in again. It closes with true once the licence service answers
/// with a valid licence.
/// </summary>
public partial class ActivationWindow : Window
{
    private readonly ILicenseService _licenseService;
    private readonly bool _reconnect;
    /// <summary>
    /// This is set only when the service asks for an e-mailed code. Verify does nothing until it is
    /// set, and a later account answer that asks for a code replaces it.
    /// </summary>
    private (string Email, string Password)? _awaitingVerification;

    public ActivationWindow(ILicenseService licenseService, bool reconnect = false)
    {
        _licenseService = licenseService;
        _reconnect = reconnect;
        InitializeComponent();
        CountryBox.ItemsSource = Country.All;
        DialCodeBox.ItemsSource = CountryDialOptions.All;
        // The machine code is shown so the user can copy it for a licence request.
        MachineCodeBox.Text = licenseService.MachineCode;
        if (reconnect)
        {
            Title = LocalizationManager.Get("License_SecureReconnectTitle");
            IntroText.Text = LocalizationManager.Get("License_SecureReconnectDetail");
            // In reconnect mode the key, file and serial options are hidden, leaving only the
            // account part.
            LicenseTab.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The language is read at each call, so a change while the window is open is used.
    /// </summary>
    private static string LanguageCode => LocalizationManager.CurrentLanguageCode;

    /// <summary>
    /// Choosing a country preselects its dial code, so the phone is checked against that region.
    /// </summary>
    private void Country_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CountryBox.SelectedItem is Country country)
            DialCodeBox.SelectedItem = CountryDialOptions.FindByIso2(country.Code);
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var email = SignInEmailBox.Text.Trim();
        var password = SignInPasswordBox.Password;
        // Email is checked first, so its message wins when both fields are wrong.
        if (!Check(ValidateEmail(email), Required(password, "Activation_PasswordRequired")))
            return;

        await RunAsync(
            () => _reconnect
                ? _licenseService.ReconnectAccountAsync(email, password, LanguageCode)
                : _licenseService.SignInAccountAsync(email, password, LanguageCode),
            (email, password));
    }

    private async void SignUp_Click(object sender, RoutedEventArgs e)
    {
        var fullName = FullNameBox.Text.Trim();
        var email = SignUpEmailBox.Text.Trim();
        var password = SignUpPasswordBox.Password;
        var country = CountryBox.SelectedItem as Country;
        // The phone is checked before Check runs because its E.164 form is needed below. It is
        // empty only when the state is invalid, and an invalid state stops the sign-up.
        var (phoneState, phone) = ValidatePhone(DialCodeBox.SelectedItem as CountryDialOption, PhoneBox.Text);
        if (!Check(
                Required(fullName, "Activation_FullNameRequired"),
                ValidateEmail(email),
                Required(password, "Activation_PasswordRequired"),
                Required(country?.Code, "Activation_CountryRequired"),
                phoneState))
            return;

        await RunAsync(
            () => _reconnect
                ? _licenseService.ReconnectNewAccountAsync(fullName, email, password, phone, country!.Code, LanguageCode)
                : _licenseService.SignUpAccountAsync(fullName, email, password, phone, country!.Code, LanguageCode),
            (email, password));
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        var code = VerificationCodeBox.Text.Trim();
        // Verify is ignored until an account answer has asked for a code.
        if (_awaitingVerification is not { } account || !Check(Required(code, "Activation_CodeRequired")))
            return;

        var (email, password) = account;
        // The same account is passed again, so an answer that asks for another code keeps the
        // panel and the stored account.
        await RunAsync(
            () => _reconnect
                ? _licenseService.VerifyReconnectAccountEmailAsync(email, password, code, LanguageCode)
                : _licenseService.VerifyAccountEmailAsync(email, password, code, LanguageCode),
            (email, password));
    }

    private async void ActivateKey_Click(object sender, RoutedEventArgs e)
    {
        var key = LicenseKeyBox.Text.Trim();
        if (Check(Required(key, "Activation_KeyRequired")))
            await RunAsync(() => _licenseService.ActivateOnlineAsync(key));
    }

    private async void InstallSerialKey_Click(object sender, RoutedEventArgs e)
    {
        var serial = SerialKeyBox.Text.Trim();
        if (Check(Required(serial, "Activation_KeyRequired")))
            await RunAsync(() => _licenseService.InstallSerialKeyAsync(serial));
    }

    private async void ImportLicenseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationManager.Get("License_Import"),
            Filter = LocalizationManager.Get("Common_LicenseFileFilter")
        };
        // A cancelled dialog makes no call.
        if (dialog.ShowDialog(this) == true)
            await RunAsync(() => _licenseService.InstallLicenseAsync(dialog.FileName));
    }

    private void CopyMachineCode_Click(object sender, RoutedEventArgs e)
    {
        // The copied text comes from the text box, which holds the service's machine code.
        StatusText.Text = LocalizationManager.Get(
            FastClipboard.TrySetText(MachineCodeBox.Text, this) ? "Common_Copied" : "Common_CopyFailed");
    }

    /// <summary>
    /// A valid licence closes the window. An account answer that carries a code lifetime waits
    /// for the e-mailed code; any other answer shows the licence service's message.
    /// </summary>
    private async Task RunAsync(Func<Task<LicenseValidationResult>> call, (string Email, string Password)? account = null)
    {
        // Disabling the whole window blocks a second click from starting another call while this
        // one runs.
        IsEnabled = false;
        try
        {
            var result = await call();
            if (result.IsValid)
            {
                // Setting DialogResult closes the dialog; the finally block still runs afterwards.
                DialogResult = true;
                return;
            }

            // Only account calls pass account, and a set code lifetime means the service is
            // waiting for the e-mailed code.
            if (account is not null && result.OtpExpiresInSeconds is not null)
            {
                _awaitingVerification = account;
                VerificationPanel.Visibility = Visibility.Visible;
            }

            StatusText.Text = result.Message;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Activation call failed");
            // Exceptions show their own message in the status line; the window stays open for
            // another try.
            StatusText.Text = ex.Message;
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows the message of the first field that is invalid; true when none is.
    /// </summary>
    private bool Check(params Result[] fields)
    {
        // Only a field marked Invalid stops the action; both None and Valid pass.
        var invalid = fields.FirstOrDefault(field => field.State == FieldState.Invalid);
        if (invalid.State != FieldState.Invalid)
            return true;

        StatusText.Text = LocalizationManager.Get(invalid.MessageKey!);
        return false;
    }

    private static Result Required(string? value, string messageKey) =>
        string.IsNullOrWhiteSpace(value) ? new Result(FieldState.Invalid, messageKey) : new Result(FieldState.Valid, null);

    private static Result ValidateEmail(string email) =>
        MailAddress.TryCreate(email, out var address) && address.Address == email && address.Host.Contains('.')
            ? new Result(FieldState.Valid, null)
            : new Result(FieldState.Invalid, "Activation_EmailInvalid");

    /// <summary>
    /// The number is checked against the chosen dial code's region and given in E.164 form, such
    /// as +213551234567.
    /// </summary>
    private static (Result State, string Phone) ValidatePhone(CountryDialOption? dialCode, string number)
    {
        if (dialCode is null || string.IsNullOrWhiteSpace(number))
            return (new Result(FieldState.Invalid, "Activation_PhoneRequired"), string.Empty);

        var phoneUtil = PhoneNumberUtil.GetInstance();
        try
        {
            // The dial code's region is the default for numbers typed without a "+". A number with
            // another country's prefix parses, but then fails the region check.
            var parsed = phoneUtil.Parse(number, dialCode.Iso2);
            if (phoneUtil.IsValidNumberForRegion(parsed, dialCode.Iso2))
                return (new Result(FieldState.Valid, null), phoneUtil.Format(parsed, PhoneNumberFormat.E164));
        }
        catch (NumberParseException)
        {
            // Falls through to the invalid answer.
        }

        return (new Result(FieldState.Invalid, "Activation_PhoneInvalid"), string.Empty);
    }
}
