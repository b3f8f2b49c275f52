/*
 * Shows the licence state and the machine code. It installs or removes a licence, checks for and
 * downloads updates, and runs the secure account reconnect. UpdateLicenseState turns each
 * LicenseValidationResult from the licence service into display properties; it runs at
 * construction, on the load command, after an import and after a removal. CheckForUpdateAsync
 * stores its result in AvailableUpdate, which DownloadUpdateAsync needs first. The page provides
 * the picker, confirm, copy, download and reconnect hosts. Installs, removals and update steps are
 * written to the log as audit entries with the current user.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Services.Licensing;
using Madrasati.Services.Security;
using Madrasati.WPF.Helpers;
using Serilog;

namespace Madrasati.WPF.ViewModels.Pages;

/// <summary>
/// Licence status, import and removal, the machine code, software updates and the secure account
/// reconnect.
/// </summary>
public partial class LicenseManagementViewModel : ViewModelBase
{
    private readonly ILicenseService _licenseService;
    private readonly ICurrentUserContext _currentUser;

    [ObservableProperty] private string _licenseStatusTitle = string.Empty;
    [ObservableProperty] private string _licenseStatusDetail = string.Empty;
    /// <summary>
    /// This is the same value that UpdateLicenseState sets for a licence that is not active, so the
    /// view looks the same before the first load finishes.
    /// </summary>
    [ObservableProperty] private string _licenseStatusBrush = "#9D2E2E";
    [ObservableProperty] private string _licenseActionsText = string.Empty;
    /// <summary>
    /// "-" is the placeholder that UpdateLicenseState restores whenever there is no valid licence.
    /// </summary>
    [ObservableProperty] private string _licenseCustomerName = "-";
    [ObservableProperty] private string _licenseEdition = "-";
    [ObservableProperty] private string _licenseExpiresOn = "-";
    /// <summary>
    /// This follows whether a file exists at LicensePath, not whether the licence is valid, so an
    /// invalid file can still be removed.
    /// </summary>
    [ObservableProperty] private bool _canUnregisterLicense;
    [ObservableProperty] private bool _needsSecureAccountReconnect;
    [ObservableProperty] private string _updateStatus = string.Empty;

    /// <summary>
    /// HasAvailableUpdate is derived from this value, so it is notified together with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAvailableUpdate))]
    private SoftwareUpdateCheckResult? _availableUpdate;

    public LicenseManagementViewModel(ILicenseService licenseService, ICurrentUserContext currentUser)
    {
        _licenseService = licenseService;
        _currentUser = currentUser;
        // Started without waiting; LoadAsync logs its own failures.
        _ = LoadAsync();
    }

    /// <summary>
    /// Set by the page. A missing picker or download host leaves its command idle; a missing
    /// confirm host removes the licence without asking.
    /// </summary>
    public Func<Task<string?>>? PickLicenseFileHost { get; set; }
    public Func<string, Task<bool>>? ConfirmUnregisterLicenseHost { get; set; }
    public Func<string, bool>? CopyTextHost { get; set; }
    public Func<SoftwareUpdateCheckResult, Task<SoftwareUpdateDownloadResult>>? DownloadUpdateHost { get; set; }
    public Func<Task<bool>>? ReconnectWellaliaAccountHost { get; set; }

    public string MachineCode => _licenseService.MachineCode;
    public string LicensePath => _licenseService.LicensePath;
    public string AppVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "-";
    /// <summary>
    /// "== true" makes a null result count as no update.
    /// </summary>
    public bool HasAvailableUpdate => AvailableUpdate?.UpdateAvailable == true;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The same validation call is made again after a removal, so both paths show the state
            // in the same way.
            UpdateLicenseState(await _licenseService.ValidateCurrentLicenseAsync("LicenseManagement", true));
            NeedsSecureAccountReconnect = await _licenseService.NeedsSecureAccountReconnectAsync();
        }
        catch (Exception ex)
        {
            // A failure is only logged; the properties keep the last state shown.
            Log.Warning(ex, "Could not refresh the licence status");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ImportLicenseAsync()
    {
        if (PickLicenseFileHost is null)
            return;

        // A cancelled picker gives null or blank text, which ends the import here.
        var path = await PickLicenseFileHost();
        if (string.IsNullOrWhiteSpace(path))
            return;

        IsBusy = true;
        try
        {
            var result = await _licenseService.InstallLicenseAsync(path);
            UpdateLicenseState(result);
            // Both outcomes are audited with the chosen path. A failure shows the service's own
            // message instead of a localized text.
            Audit(result.IsValid ? "LicenseInstalled" : "LicenseInstallFailed", $"Path={path}");
            SetStatus(result.IsValid ? LocalizationManager.Get("License_Installed") : result.Message, result.IsValid);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task UnregisterLicenseAsync()
    {
        if (ConfirmUnregisterLicenseHost is not null
            && !await ConfirmUnregisterLicenseHost(LocalizationManager.Get("License_ConfirmUnregister")))
            return;

        IsBusy = true;
        try
        {
            // The file is removed first. The fresh validation then sets both the status and
            // CanUnregisterLicense from what is left on disk.
            await _licenseService.UninstallLicenseAsync();
            Audit("LicenseUnregistered", $"Path={LicensePath}");
            UpdateLicenseState(await _licenseService.ValidateCurrentLicenseAsync("LicenseManagement", true));
            SetStatus(LocalizationManager.Get("License_Removed"), true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CopyMachineCode()
    {
        // A missing host counts as a failed copy, because null is not equal to true.
        var copied = CopyTextHost?.Invoke(MachineCode) == true;
        SetStatus(LocalizationManager.Get(copied ? "Common_Copied" : "Common_CopyFailed"), copied);
    }

    [RelayCommand]
    private async Task CheckForUpdateAsync()
    {
        IsBusy = true;
        try
        {
            AvailableUpdate = await _licenseService.CheckForUpdateAsync();
            // There are three outcomes. An update shows its version, no update with an empty
            // message shows the up-to-date text, and otherwise the service's message is shown.
            UpdateStatus = AvailableUpdate.UpdateAvailable
                ? string.Format(LocalizationManager.Get("Update_Available"), AvailableUpdate.Version)
                : string.IsNullOrWhiteSpace(AvailableUpdate.Message) ? LocalizationManager.Get("Update_UpToDate") : AvailableUpdate.Message;
            // Only a found update is audited and reported to the service.
            if (AvailableUpdate.UpdateAvailable)
            {
                Audit("UpdateAvailable", $"Version={AvailableUpdate.Version} Channel={AvailableUpdate.Channel} Mandatory={AvailableUpdate.IsMandatory}");
                await _licenseService.ReportUpdateEventAsync(AvailableUpdate, "UpdateAvailable");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update check failed");
            // If the check throws, AvailableUpdate keeps its earlier value and only the status
            // text changes.
            UpdateStatus = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Downloads the update through the page's progress window and starts the verified installer.
    /// </summary>
    [RelayCommand]
    private async Task DownloadUpdateAsync()
    {
        // Download needs an earlier check that found an update. The pattern also copies it to a
        // local, so later changes to AvailableUpdate do not affect this run.
        if (AvailableUpdate is not { UpdateAvailable: true } update || DownloadUpdateHost is null)
            return;

        // The host shows download progress and answers with the outcome; its message becomes the
        // update status either way.
        var result = await DownloadUpdateHost(update);
        UpdateStatus = result.Message;
        if (!result.IsDownloaded)
        {
            Audit("UpdateDownloadFailed", $"Version={update.Version} Message={result.Message}");
            await _licenseService.ReportUpdateEventAsync(update, "UpdateDownloadFailed", result.Message);
        }
        else if (!string.IsNullOrWhiteSpace(result.FilePath) && File.Exists(result.FilePath))
        {
            // The package is only started once the download is reported complete and the file
            // exists. UseShellExecute lets the system open it by file type.
            Process.Start(new ProcessStartInfo(result.FilePath) { UseShellExecute = true });
            Audit("UpdatePackageLaunched", $"Version={update.Version} Path={result.FilePath}");
            // The size reported with the event is the length of the file on disk.
            await _licenseService.ReportUpdateEventAsync(update, "UpdatePackageLaunched", bytes: new FileInfo(result.FilePath).Length);
        }
    }

    /// <summary>
    /// Passes straight to the licence service, keeping the caller's progress reporter and
    /// cancellation token.
    /// </summary>
    public Task<SoftwareUpdateDownloadResult> DownloadUpdateWithProgressAsync(
        SoftwareUpdateCheckResult update,
        IProgress<SoftwareUpdateDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        return _licenseService.DownloadUpdateAsync(update, progress, cancellationToken);
    }

    [RelayCommand]
    private async Task ReconnectWellaliaAccountAsync()
    {
        if (ReconnectWellaliaAccountHost is null)
            return;

        // The host answers false when the reconnect is cancelled.
        var reconnected = await ReconnectWellaliaAccountHost();
        SetStatus(LocalizationManager.Get(reconnected ? "License_SecureReconnectSuccess" : "License_SecureReconnectCancelled"), reconnected);
        // The reload refreshes NeedsSecureAccountReconnect and the licence state after the
        // attempt.
        await LoadAsync();
    }

    private void UpdateLicenseState(LicenseValidationResult result)
    {
        // This is worked out before the validity check, so it is also right for an invalid
        // licence.
        CanUnregisterLicense = File.Exists(LicensePath);
        // A result that is marked valid but carries no licence is also shown as not activated.
        if (!result.IsValid || result.License is null)
        {
            LicenseStatusTitle = LocalizationManager.Get("License_NotActivated");
            LicenseStatusDetail = result.Message;
            LicenseStatusBrush = "#9D2E2E";
            LicenseActionsText = string.Empty;
            LicenseCustomerName = "-";
            LicenseEdition = "-";
            LicenseExpiresOn = "-";
            return;
        }

        // LicensePresentation supplies the title, detail, brush and actions text; the fields of
        // the licence itself are read directly below.
        var presentation = LicensePresentation.FromValidation(result);
        LicenseStatusTitle = presentation.Title;
        LicenseStatusDetail = presentation.Detail;
        LicenseStatusBrush = presentation.Brush;
        LicenseActionsText = presentation.ActionsText;
        LicenseCustomerName = result.License.CustomerName;
        LicenseEdition = string.IsNullOrWhiteSpace(result.License.Edition) ? "-" : result.License.Edition;
        // The expiry is shown as a local date, or as the no-expiry text when there is none.
        LicenseExpiresOn = result.License.ExpiresOnUtc?.ToLocalTime().ToString("yyyy-MM-dd") ?? LocalizationManager.Get("License_NoExpiry");
    }

    private void Audit(string action, string details)
    {
        // With no signed-in user, the entry records "system" and role "-".
        Log.Information("AUDIT {Action} User={User} Role={Role} {Details}", action, _currentUser.User?.Username ?? "system", _currentUser.User?.Role.ToString() ?? "-", details);
    }
}
