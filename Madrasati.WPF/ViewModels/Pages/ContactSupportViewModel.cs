/*
 * Loads the support contact details once, at construction, into bindable properties, and offers
 * commands to copy a value or open a link. The email address also feeds a mailto link. If the load
 * fails, every contact field stays empty and the status line reports the failure. Copying goes
 * through the page's clipboard host.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Services.Licensing;
using Madrasati.WPF.Helpers;
using Serilog;

namespace Madrasati.WPF.ViewModels.Pages;

public partial class ContactSupportViewModel : ViewModelBase
{
    private readonly ILicenseService _licenseService;

    /// <summary>
    /// Changing the email also notifies SupportEmailLink, which is derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SupportEmailLink))]
    private string _supportEmail = string.Empty;

    [ObservableProperty] private string _phoneNumber = string.Empty;
    [ObservableProperty] private string _whatsAppNumber = string.Empty;
    [ObservableProperty] private string _whatsAppUrl = string.Empty;
    [ObservableProperty] private string _websiteUrl = string.Empty;

    public ContactSupportViewModel(ILicenseService licenseService)
    {
        _licenseService = licenseService;
        // Started without waiting; errors are caught inside LoadAsync.
        _ = LoadAsync();
    }

    /// <summary>
    /// Set by the page; answers whether the text reached the clipboard.
    /// </summary>
    public Func<string, bool>? CopyTextHost { get; set; }

    /// <summary>
    /// Before the load finishes, or after it fails, this is "mailto:" with no address.
    /// </summary>
    public string SupportEmailLink => "mailto:" + SupportEmail;
    public string MachineCode => _licenseService.MachineCode;

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var info = await _licenseService.GetSupportContactInfoAsync();
            SupportEmail = info.SupportEmail;
            PhoneNumber = info.PhoneNumber;
            WhatsAppNumber = info.WhatsAppNumber;
            WhatsAppUrl = info.WhatsAppUrl;
            WebsiteUrl = info.WebsiteUrl;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not load support contact information");
            SetStatus(LocalizationManager.Get("Support_LoadFailed"), false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Copy(string? text)
    {
        // Blank text and a missing host both do nothing and leave the status line unchanged.
        if (string.IsNullOrWhiteSpace(text) || CopyTextHost is null)
            return;

        var copied = CopyTextHost(text);
        SetStatus(LocalizationManager.Get(copied ? "Common_Copied" : "Common_CopyFailed"), copied);
    }

    /// <summary>
    /// Opens a web, WhatsApp or mailto link in the default program; anything that is not an
    /// absolute URI is ignored.
    /// </summary>
    [RelayCommand]
    private void OpenLink(string? link)
    {
        // Uri.TryCreate gives false for null or relative input, so those are skipped.
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri))
        {
            // UseShellExecute must be true so the system opens the URI with its default handler
            // instead of treating it as an executable path.
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
    }
}
