using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Data;
using Madrasati.Domain.Enums;
using Madrasati.Services.AcademicYears;
using Madrasati.Services.Backup;
using Madrasati.Services.Licensing;
using Madrasati.Services.Settings;
using Madrasati.WPF.Helpers;
using Serilog;

namespace Madrasati.WPF.ViewModels.Pages;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IBackupService _backupService;
    private readonly ICloudBackupService _cloudBackupService;
    /// <summary>
    /// Read only by Audit, to put the user name and role into each audit line.
    /// </summary>
    private readonly Madrasati.Services.Security.ICurrentUserContext _currentUser;
    private readonly IAcademicYearService _academicYearService;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// True while LoadAcademicYears refills the list, so the SelectedAcademicYear it assigns there
    /// is not taken by OnSelectedAcademicYearChanged as a user request to switch years.
    /// </summary>
    private bool _isLoadingAcademicYears;

    public SettingsViewModel(
        ISettingsService settingsService,
        IBackupService backupService,
        ICloudBackupService cloudBackupService,
        Madrasati.Services.Security.ICurrentUserContext currentUser,
        IAcademicYearService academicYearService,
        ILicenseService licenseService)
    {
        _settingsService = settingsService;
        _backupService = backupService;
        _cloudBackupService = cloudBackupService;
        _currentUser = currentUser;
        _academicYearService = academicYearService;
        _licenseService = licenseService;
        // The task is not awaited, so the constructor returns before the settings, lists and
        // license state are filled; LoadAsync shows its own failures.
        LoadAsync();
    }

    /// <summary>
    /// Every QiraAh value, in enum order, for the picker bound to SelectedQiraAh.
    /// </summary>
    public IReadOnlyList<QiraAh> QiraAhValues { get; } = Enum.GetValues<QiraAh>();
    /// <summary>
    /// These collections are cleared and refilled in place by the load methods rather than
    /// replaced, so bindings keep the same instance; HasBackups and HasCloudBackups are
    /// re-announced by hand after each refill.
    /// </summary>
    public ObservableCollection<BackupFileItem> Backups { get; } = new();
    public ObservableCollection<AcademicYearItem> AcademicYears { get; } = new();
    public ObservableCollection<CloudBackupItemView> CloudBackups { get; } = new();
    public ObservableCollection<string> AcademicYearSuggestions { get; } = new();

    [ObservableProperty] private AppLanguage _selectedLanguage;
    [ObservableProperty] private QiraAh _selectedQiraAh;
    [ObservableProperty] private string _backupFolder = string.Empty;
    [ObservableProperty] private string _lastBackupPath = string.Empty;
    [ObservableProperty] private BackupFileItem? _selectedBackup;
    [ObservableProperty] private string _backupHealthTitle = string.Empty;
    [ObservableProperty] private string _backupHealthDetail = string.Empty;
    [ObservableProperty] private string _backupHealthHint = string.Empty;
    /// <summary>
    /// Brush properties hold colour strings for the view; this initial value is the same one
    /// UpdateBackupHealth sets when no backup exists.
    /// </summary>
    [ObservableProperty] private string _backupHealthBrush = "#9D2E2E";
    [ObservableProperty] private string _selectedBackupSummary = string.Empty;
    [ObservableProperty] private string _currentAcademicYear = string.Empty;
    [ObservableProperty] private string _newAcademicYear = string.Empty;
    [ObservableProperty] private string _academicYearSuggestion = string.Empty;
    [ObservableProperty] private AcademicYearItem? _selectedAcademicYear;
    [ObservableProperty] private string _licenseStatusTitle = string.Empty;
    [ObservableProperty] private string _licenseStatusDetail = string.Empty;
    /// <summary>
    /// The license visuals start in the same not-activated state that UpdateLicenseState produces
    /// for an invalid result, so the page reads consistently before the first validation finishes.
    /// </summary>
    [ObservableProperty] private string _licenseStatusBrush = "#9D2E2E";
    [ObservableProperty] private string _licenseStatusIcon = "ShieldOffOutline";
    /// <summary>
    /// "-" is the placeholder for each license detail while no valid license is loaded.
    /// </summary>
    [ObservableProperty] private string _licenseCustomerName = "-";
    [ObservableProperty] private string _licenseEdition = "-";
    [ObservableProperty] private string _licenseIssuedOn = "-";
    [ObservableProperty] private string _licenseExpiresOn = "-";
    [ObservableProperty] private string _licenseMaxUsers = "-";
    [ObservableProperty] private string _licenseFeatures = "-";
    [ObservableProperty] private bool _canUnregisterLicense;
    /// <summary>
    /// Single guard shared by cloud list loading, creation, restore and deletion; those commands
    /// return early while it is true.
    /// </summary>
    [ObservableProperty] private bool _isCloudBackupBusy;
    [ObservableProperty] private string _cloudBackupStatus = string.Empty;
    [ObservableProperty] private string _cloudBackupAccessTitle = string.Empty;
    [ObservableProperty] private string _cloudBackupAccessDetail = string.Empty;
    [ObservableProperty] private bool _isCloudBackupStatusResolved;
    [ObservableProperty] private bool _hasCloudBackupAccess;
    [ObservableProperty] private bool _mayCreateCloudBackup;
    [ObservableProperty] private bool _needsSecureAccountReconnect;
    /// <summary>
    /// Percentage for the progress bar; UpdateCloudBackupProgress caps it at 99, so only a finished
    /// create or restore sets 100.
    /// </summary>
    [ObservableProperty] private double _cloudBackupProgress;
    /// <summary>
    /// UTC time of the last cloud panel load. MinValue makes the first
    /// RefreshCloudAccessIfStaleAsync always reload, and ReconnectWellaliaAccountAsync resets it to
    /// that value.
    /// </summary>
    private DateTime _cloudBackupsRefreshedOnUtc = DateTime.MinValue;
    /// <summary>
    /// Staleness window: a panel loaded 90 seconds ago is kept, one loaded 3 minutes ago is
    /// reloaded.
    /// </summary>
    private static readonly TimeSpan CloudBackupRefreshInterval = TimeSpan.FromMinutes(2);

    public bool HasBackups => Backups.Count > 0;
    public bool HasCloudBackups => CloudBackups.Count > 0;
    public bool IsCloudBackupIdle => !IsCloudBackupBusy;
    /// <summary>
    /// Creation needs both the entitlement permission and an idle service. These computed values
    /// have no change notification of their own and rely on the partial change hooks further down.
    /// </summary>
    public bool CanCreateCloudBackup => MayCreateCloudBackup && !IsCloudBackupBusy;
    public bool CanRefreshCloudBackups => !IsCloudBackupBusy;
    /// <summary>
    /// Reconnect takes priority over the other states. HasCloudBackupAccess is only ever set true
    /// together with a resolved status, so Locked (resolved, no access), Unavailable (unresolved)
    /// and Empty (access, no items) never overlap, and at most one Show* flag is true.
    /// </summary>
    public bool ShowCloudBackupReconnect => NeedsSecureAccountReconnect;
    public bool ShowCloudBackupLocked => !NeedsSecureAccountReconnect && IsCloudBackupStatusResolved && !HasCloudBackupAccess;
    public bool ShowCloudBackupUnavailable => !NeedsSecureAccountReconnect && !IsCloudBackupStatusResolved;
    public bool ShowCloudBackupEmpty => !NeedsSecureAccountReconnect && HasCloudBackupAccess && !HasCloudBackups;
    /// <summary>
    /// Set by the view. A null confirmation host lets the action proceed without asking, a null
    /// picker makes its command return at once, and a null restart host means a confirmed restart
    /// does nothing.
    /// </summary>
    public Func<string, Task<string>>? PickBackupFileHost { get; set; }
    public Func<string, Task<bool>>? ConfirmRestoreHost { get; set; }
    public Func<string, Task<bool>>? ConfirmDeleteCloudBackupHost { get; set; }
    public Func<string, Task<bool>>? ConfirmRestartHost { get; set; }
    public Func<Task<string>>? PickLicenseFileHost { get; set; }
    public Func<string, Task<bool>>? ConfirmUnregisterLicenseHost { get; set; }
    public Action<string>? CopyTextHost { get; set; }
    public Action? RestartApplicationHost { get; set; }
    public Func<Task<bool>>? ReconnectWellaliaAccountHost { get; set; }
    /// <summary>
    /// Read through from the license service on each access.
    /// </summary>
    public string MachineCode => _licenseService.MachineCode;
    public string LicensePath => _licenseService.LicensePath;

    /// <summary>
    /// Also exposed as LoadCommand, so the view can reload the whole page.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // The steps run in this order because later ones read earlier results: BackupFolder
            // must be set before LoadBackupsAsync lists it, and the suggestions must exist before
            // NewAcademicYear takes the first one.
            var settings = await _settingsService.GetAsync();
            SelectedLanguage = settings.Language;
            SelectedQiraAh = settings.DefaultQiraAh;
            // A blank stored folder falls back to the backup service default, which is shown but
            // not saved here.
            BackupFolder = string.IsNullOrWhiteSpace(settings.BackupFolder) ? _backupService.GetDefaultBackupFolder() : settings.BackupFolder;
            LoadAcademicYearSuggestions();
            // The new-year input defaults to the first suggestion, the label for the current
            // calendar year.
            NewAcademicYear = AcademicYearSuggestions.FirstOrDefault() ?? AcademicYearDatabaseManager.GetDefaultAcademicYearLabel(null);
            // Called explicitly because assigning NewAcademicYear triggers
            // OnNewAcademicYearChanged only when the value differs, as on a reload where the text
            // already equals the first suggestion.
            UpdateAcademicYearSuggestion();
            LoadAcademicYears();
            await LoadBackupsAsync();
            await RefreshLicenseAsync();
            // LoadCloudBackupsAsync catches its own exceptions, so only failures in the earlier
            // steps reach the catch below.
            await LoadCloudBackupsAsync();
        }
        catch (Exception ex)
        {
            // The page is filled up to the failing step; the failure is shown, not lost in the
            // constructor's unawaited task.
            Log.Error(ex, "Failed to load settings");
            SetStatus(LocalizationManager.Get("Settings_LoadFailed"), false);
        }
    }

    [RelayCommand]
    private async Task RefreshLicenseAsync()
    {
        // Re-validates the installed license through the service and maps the result onto the
        // license panel properties.
        UpdateLicenseState(await _licenseService.ValidateCurrentLicenseAsync("Settings", true));
    }

    [RelayCommand]
    private async Task RefreshCloudAccessAsync()
    {
        await LoadCloudBackupsAsync();
    }

    [RelayCommand]
    private async Task RefreshCloudAccessIfStaleAsync()
    {
        if (DateTime.UtcNow - _cloudBackupsRefreshedOnUtc < CloudBackupRefreshInterval)
        {
            return;
        }

        await LoadCloudBackupsAsync();
    }

    [RelayCommand]
    private async Task ReconnectWellaliaAccountAsync()
    {
        // Acts only while the panel is in the reconnect state and the view supplies a host.
        if (!NeedsSecureAccountReconnect || ReconnectWellaliaAccountHost is null)
        {
            return;
        }

        var reconnected = await ReconnectWellaliaAccountHost.Invoke();
        CloudBackupStatus = LocalizationManager.Get(reconnected ? "License_SecureReconnectSuccess" : "License_SecureReconnectCancelled");
        // Resetting the stamp makes a later stale check reload if the next call returns early
        // because another cloud operation is busy.
        _cloudBackupsRefreshedOnUtc = DateTime.MinValue;
        await LoadCloudBackupsAsync();
    }

    [RelayCommand]
    private void CopyMachineCode()
    {
        CopyTextHost?.Invoke(MachineCode);
        SetStatus(Text("تم نسخ رمز الجهاز.", "Code machine copie.", "Machine code copied."), true);
    }

    [RelayCommand]
    private async Task ImportLicenseAsync()
    {
        if (PickLicenseFileHost is null)
        {
            return;
        }

        // A blank path from the picker is treated as a cancel.
        var path = await PickLicenseFileHost();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _licenseService.InstallLicenseAsync(path);
            // UpdateLicenseState runs for valid and invalid results alike, so a failed install
            // shows the service message both in the panel and in the status line.
            UpdateLicenseState(result);
            Audit(result.IsValid ? "LicenseInstalled" : "LicenseInstallFailed", ("Path", path), ("Message", result.Message));
            SetStatus(result.IsValid ? Text("تم تثبيت الترخيص.", "Licence installée.", "License installed.") : result.Message, result.IsValid);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task UnregisterLicenseAsync()
    {
        var message = Text("سيتم حذف الترخيص من هذا الجهاز. عند إعادة تشغيل البرنامج ستظهر شاشة التفعيل من جديد.", "La licence sera supprimée de cet ordinateur. Au redémarrage, l'écran d'activation s'affichera.", "This removes the license from this computer. After restart, the activation screen will appear again.");
        // Without a confirmation host, the license is removed without asking.
        if (ConfirmUnregisterLicenseHost is not null && !await ConfirmUnregisterLicenseHost(message))
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _licenseService.UninstallLicenseAsync();
            Audit("LicenseUnregistered", ("Path", LicensePath));
            // Re-validating after removal switches the panel to not-activated and re-checks
            // whether the license file still exists, which sets CanUnregisterLicense.
            await RefreshLicenseAsync();
            SetStatus(Text("تم حذف الترخيص. أعد تشغيل البرنامج لاختبار شاشة التفعيل.", "Licence supprimée. Redémarrez l'application pour tester l'activation.", "License removed. Restart the app to test activation."), true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateAcademicYearAsync()
    {
        IsBusy = true;
        try
        {
            // NewAcademicYear is passed as typed; UpdateAcademicYearSuggestion only displays a
            // normalized label and never changes the input.
            var result = await _academicYearService.CreateYearAsync(NewAcademicYear);
            Audit(result.Success ? "AcademicYearCreated" : "AcademicYearCreateFailed", ("Year", NewAcademicYear), ("Message", result.Message));
            // The list is reloaded after a failure as well, so it matches the service's current
            // state.
            LoadAcademicYears();
            var message = result.Success ? LocalizationManager.Get("AcademicYear_CreatedRestart") : LocalizeAcademicYearMessage(result.Message);
            SetStatus(message, false);
            // A restart is offered only on success and when the view supplies a confirmation host;
            // if the user declines, the app keeps running with the status message shown.
            if (result.Success && ConfirmRestartHost is not null && await ConfirmRestartHost(message))
            {
                RestartApplicationHost?.Invoke();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SwitchAcademicYearAsync()
    {
        if (SelectedAcademicYear is null)
        {
            return;
        }

        await SwitchAcademicYearAsync(SelectedAcademicYear);
    }

    /// <summary>
    /// Shared by the command and the selection change hook. Picking the already active year does
    /// nothing. SwitchYear runs synchronously, and LoadAcademicYears then moves the selection to
    /// whichever year the service reports active, under the loading flag so no second switch
    /// starts.
    /// </summary>
    private async Task SwitchAcademicYearAsync(AcademicYearItem year)
    {
        if (year.IsActive)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = _academicYearService.SwitchYear(year.Label);
            Audit(result.Success ? "AcademicYearSwitched" : "AcademicYearSwitchFailed", ("Year", year.Label), ("Message", result.Message));
            LoadAcademicYears();
            var message = result.Success ? LocalizationManager.Get("AcademicYear_SelectedRestart") : LocalizeAcademicYearMessage(result.Message);
            SetStatus(message, false);
            if (result.Success && ConfirmRestartHost is not null && await ConfirmRestartHost(message))
            {
                RestartApplicationHost?.Invoke();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ChangeLanguageAsync(AppLanguage language)
    {
        IsBusy = true;
        // The selection changes before saving so the picker shows the choice at once.
        // LocalizationManager.Apply runs only after the save and the audit succeed, so a failed
        // save leaves the UI language as it was; the exception propagates after IsBusy is cleared.
        SelectedLanguage = language;
        try
        {
            await _settingsService.SetLanguageAsync(language);
            Audit("LanguageChanged", ("Language", language.ToString()));
            LocalizationManager.Apply(language);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ChangeQiraAhAsync(QiraAh qiraAh)
    {
        IsBusy = true;
        // Same pattern as the language change: the selection is set first, then saved and audited.
        SelectedQiraAh = qiraAh;
        try
        {
            await _settingsService.SetDefaultQiraAhAsync(qiraAh);
            Audit("DefaultQiraAhChanged", ("QiraAh", qiraAh.ToString()));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveBackupFolderAsync()
    {
        // The busy state it found is put back, so a backup that saves the folder first stays busy.
        var wasBusy = IsBusy;
        IsBusy = true;
        try
        {
            // Fresh settings are read and only BackupFolder is changed, so the other stored values
            // are kept; the trimmed folder is saved and audited.
            var settings = await _settingsService.GetAsync();
            settings.BackupFolder = BackupFolder.Trim();
            await _settingsService.SaveAsync(settings);
            Audit("BackupFolderChanged", ("Folder", BackupFolder.Trim()));
            SetStatus(LocalizationManager.Get("Common_Saved"), true);
            // Lists the backups in the folder that was just saved.
            await LoadBackupsAsync();
        }
        finally
        {
            IsBusy = wasBusy;
        }
    }

    [RelayCommand]
    private async Task CreateBackupAsync()
    {
        IsBusy = true;
        try
        {
            // The folder is saved first so the backup goes to the persisted folder. The status
            // that SaveBackupFolderAsync sets is replaced by the final SetStatus below.
            await SaveBackupFolderAsync();
            var result = await _backupService.CreateBackupAsync(BackupFolder);
            Audit(result.Success ? "BackupCreated" : "BackupCreateFailed", ("Path", result.Path), ("Message", LocalizeBackupMessage(result.Message)));
            // LastBackupPath takes result.Path on failure as well.
            LastBackupPath = result.Path;
            await LoadBackupsAsync();
            // Selects the new file when the reload lists its exact path; otherwise the previous
            // selection stays.
            SelectedBackup = Backups.FirstOrDefault(backup => backup.Path == result.Path) ?? SelectedBackup;
            SetStatus(result.Success ? string.Format(LocalizationManager.Get("Backup_Created"), result.Path) : LocalizeBackupMessage(result.Message), result.Success);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RestoreBackupAsync(string? backupPath)
    {
        // A null or blank path reports the select-a-file message instead of calling the service.
        if (string.IsNullOrWhiteSpace(backupPath))
        {
            SetStatus(LocalizationManager.Get("Backup_SelectFile"), false);
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _backupService.RestoreBackupAsync(backupPath);
            // The audit line records the full path, the file name alone and the safety backup path
            // returned by the service.
            Audit(result.Success ? "BackupRestored" : "BackupRestoreFailed", ("Path", backupPath), ("File", Path.GetFileName(backupPath)), ("SafetyBackup", result.SafetyBackupPath), ("Message", LocalizeBackupMessage(result.Message)));
            if (result.Success)
            {
                var message = Text("تم استرجاع النسخة الاحتياطية بنجاح. يجب إعادة تشغيل البرنامج حتى تظهر البيانات المسترجعة.", "La sauvegarde a été restaurée. Redémarrez l'application pour utiliser les données restaurées.", "Backup restored successfully. Restart the app to use the restored data.");
                SetStatus(message, false);
                // On success, a restart is offered and the early return skips the failure status;
                // finally still clears IsBusy.
                if (ConfirmRestartHost is not null && await ConfirmRestartHost(message))
                {
                    RestartApplicationHost?.Invoke();
                }
                return;
            }
            SetStatus(LocalizeBackupMessage(result.Message), false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PickAndRestoreBackupAsync()
    {
        if (PickBackupFileHost is null)
        {
            return;
        }

        // The picker opens at the current backup folder; an empty result is treated as a cancel.
        var path = await PickBackupFileHost(BackupFolder);
        if (!string.IsNullOrWhiteSpace(path))
        {
            await ConfirmAndRestoreAsync(path);
        }
    }

    [RelayCommand]
    private async Task RestoreSelectedBackupAsync()
    {
        if (SelectedBackup is null)
        {
            SetStatus(LocalizationManager.Get("Backup_SelectFile"), false);
            return;
        }

        await ConfirmAndRestoreAsync(SelectedBackup.Path);
    }

    [RelayCommand]
    private async Task RefreshBackupsAsync()
    {
        await LoadBackupsAsync();
    }

    [RelayCommand]
    private async Task LoadCloudBackupsAsync()
    {
        // Returns without touching the refresh stamp while another cloud operation runs. Commands
        // that finish an operation therefore clear IsCloudBackupBusy before calling this method.
        if (IsCloudBackupBusy)
        {
            return;
        }

        IsCloudBackupBusy = true;
        CloudBackupStatus = Text("جار تحميل النسخ السحابية...", "Chargement des sauvegardes cloud...", "Loading cloud backups...");
        try
        {
            // The reconnect check comes first: while a reconnect is needed, no cloud service call
            // is made and the panel shows only the reconnect texts.
            NeedsSecureAccountReconnect = await _licenseService.NeedsSecureAccountReconnectAsync();
            if (NeedsSecureAccountReconnect)
            {
                CloudBackups.Clear();
                IsCloudBackupStatusResolved = false;
                HasCloudBackupAccess = false;
                MayCreateCloudBackup = false;
                CloudBackupAccessTitle = LocalizationManager.Get("License_SecureReconnectTitle");
                CloudBackupAccessDetail = LocalizationManager.Get("License_SecureReconnectDetail");
                CloudBackupStatus = CloudBackupAccessDetail;
                // Re-announces HasCloudBackups and ShowCloudBackupEmpty after the clear, because
                // changes to the collection do not raise those computed properties.
                OnCloudBackupCollectionChanged();
                return;
            }

            var entitlement = await _cloudBackupService.GetEntitlementAsync();
            // Access flags, title, detail and status all come from the entitlement before the list
            // is touched.
            ApplyCloudBackupEntitlement(entitlement);

            CloudBackups.Clear();
            // Listing requires restore permission; without it the list stays empty and the
            // entitlement texts remain.
            if (!entitlement.CanRestore)
            {
                OnCloudBackupCollectionChanged();
                return;
            }

            var result = await _cloudBackupService.ListAsync();
            // When the list is unavailable, the entitlement texts stay, the status explains, and
            // the list stays empty.
            if (!result.IsAvailable)
            {
                CloudBackupStatus = Text("تعذر تحميل قائمة النسخ حاليا. حالة الاشتراك السحابي ما زالت مؤكدة؛ أعد المحاولة.", "La liste des sauvegardes est temporairement indisponible. L'acces cloud reste confirme; reessayez.", "The backup list is temporarily unavailable. Cloud access is still confirmed; try again.");
                OnCloudBackupCollectionChanged();
                return;
            }
            foreach (var backup in result.Backups)
            {
                CloudBackups.Add(new CloudBackupItemView(backup));
            }

            // For example, 3 listed backups give "3 encrypted cloud backup(s)" in English.
            CloudBackupStatus = result.Backups.Count == 0
                ? Text("لا توجد نسخة سحابية بعد.", "Aucune sauvegarde cloud pour le moment.", "No cloud backup yet.")
                : string.Format(Text("{0} نسخة سحابية مشفرة", "{0} sauvegarde(s) cloud chiffree(s)", "{0} encrypted cloud backup(s)"), result.Backups.Count);
            OnCloudBackupCollectionChanged();
        }
        catch (Exception exception)
        {
            // Any exception is logged as a warning, and the panel falls back to a placeholder
            // entitlement built from false and zero values; the status line set next replaces the
            // status text that produced.
            Log.Warning(exception, "Could not load cloud backups");
            ApplyCloudBackupEntitlement(new CloudBackupEntitlement(false, "Cloud backup service could not be reached.", "Unavailable", false, false, false, null, 0, 0, 0));
            CloudBackupStatus = Text("تعذر الاتصال بخدمة النسخ السحابي.", "Impossible de joindre le service de sauvegarde cloud.", "Cloud backup service could not be reached.");
        }
        finally
        {
            // The stamp is set after every attempt that got past the busy guard, failed or not, so
            // the stale check waits the full interval before trying again.
            _cloudBackupsRefreshedOnUtc = DateTime.UtcNow;
            IsCloudBackupBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateCloudBackupAsync()
    {
        // Needs an idle service and create permission from the last applied entitlement.
        if (IsCloudBackupBusy || !MayCreateCloudBackup)
        {
            return;
        }

        IsCloudBackupBusy = true;
        // Starts at 2 so the bar shows movement before the first report; this matches the fallback
        // base in UpdateCloudBackupProgress.
        CloudBackupProgress = 2;
        try
        {
            // Progress<T> captures the synchronization context current at construction and posts
            // each report to it, so UpdateCloudBackupProgress updates bound properties on that
            // context.
            var progress = new Progress<CloudBackupProgress>(UpdateCloudBackupProgress);
            var result = await _cloudBackupService.CreateAsync(progress);
            // Set to 100 on success and back to 0 on failure.
            CloudBackupProgress = result.Success ? 100 : 0;
            CloudBackupStatus = result.Success
                ? Text("تم حفظ نسخة مشفرة لجميع السنوات الدراسية في السحابة.", "La sauvegarde chiffree de toutes les annees a ete enregistree dans le cloud.", "An encrypted backup of every academic year was saved to the cloud.")
                : LocalizeCloudBackupMessage(result.Message);
            Audit(result.Success ? "CloudBackupCreated" : "CloudBackupCreateFailed", ("Message", result.Message));
        }
        finally
        {
            IsCloudBackupBusy = false;
        }

        // Runs after busy is cleared, since LoadCloudBackupsAsync skips while busy; it refreshes
        // both the list and the storage usage text.
        await LoadCloudBackupsAsync();
    }

    [RelayCommand]
    private async Task RestoreCloudBackupAsync(string? backupId)
    {
        if (IsCloudBackupBusy || string.IsNullOrWhiteSpace(backupId))
        {
            return;
        }

        var confirmation = Text("سيتم تنزيل النسخة المشفرة والتحقق منها. ستطبق البيانات عند إعادة تشغيل مدرستي، مع إنشاء نسخة أمان من البيانات الحالية.", "La sauvegarde chiffree sera telechargee et verifiee. Elle sera appliquee au redemarrage, apres creation d'une copie de securite des donnees actuelles.", "The encrypted backup will be downloaded and verified. It will be applied after restart, after creating a safety copy of the current data.");
        // The user is asked before the busy flag is set, so a cancelled dialog leaves the panel
        // untouched.
        if (ConfirmRestoreHost is not null && !await ConfirmRestoreHost(confirmation))
        {
            return;
        }

        IsCloudBackupBusy = true;
        CloudBackupProgress = 2;
        // Given a failed default outside the try because it is read after the finally. If
        // RestoreAsync throws, the exception leaves the method once busy is cleared, and the
        // restart prompt is not reached.
        var result = new CloudBackupOperationResult(false, string.Empty, false, null);
        try
        {
            result = await _cloudBackupService.RestoreAsync(backupId, new Progress<CloudBackupProgress>(UpdateCloudBackupProgress));
            CloudBackupProgress = result.Success ? 100 : 0;
            CloudBackupStatus = result.Success
                ? Text("النسخة جاهزة للاسترجاع. أعد تشغيل مدرستي لتطبيقها.", "La sauvegarde est prete. Redemarrez Madrasati pour l'appliquer.", "Backup is ready. Restart Madrasati to apply it.")
                : LocalizeCloudBackupMessage(result.Message);
            Audit(result.Success ? "CloudBackupRestorePrepared" : "CloudBackupRestoreFailed", ("BackupId", backupId), ("Message", result.Message));
        }
        finally
        {
            IsCloudBackupBusy = false;
        }

        // The restart prompt comes after busy is cleared, only for a successful restore that
        // requires a restart, and reuses the status text as the dialog message; the cloud list is
        // not reloaded here.
        if (result.Success && result.RequiresRestart && ConfirmRestartHost is not null && await ConfirmRestartHost(CloudBackupStatus))
        {
            RestartApplicationHost?.Invoke();
        }
    }

    [RelayCommand]
    private async Task DeleteCloudBackupAsync(string? backupId)
    {
        if (IsCloudBackupBusy || string.IsNullOrWhiteSpace(backupId))
        {
            return;
        }

        var message = Text("هل تريد حذف هذه النسخة السحابية نهائيا؟", "Supprimer definitivement cette sauvegarde cloud ?", "Permanently delete this cloud backup?");
        // Without a confirmation host, the backup is deleted without asking.
        if (ConfirmDeleteCloudBackupHost is not null && !await ConfirmDeleteCloudBackupHost(message))
        {
            return;
        }

        IsCloudBackupBusy = true;
        try
        {
            var result = await _cloudBackupService.DeleteAsync(backupId);
            CloudBackupStatus = result.Success ? Text("تم حذف النسخة السحابية.", "Sauvegarde cloud supprimee.", "Cloud backup deleted.") : LocalizeCloudBackupMessage(result.Message);
            Audit(result.Success ? "CloudBackupDeleted" : "CloudBackupDeleteFailed", ("BackupId", backupId), ("Message", result.Message));
        }
        finally
        {
            IsCloudBackupBusy = false;
        }

        // Reloads so the deleted item and the new storage usage show.
        await LoadCloudBackupsAsync();
    }

    /// <summary>
    /// Maps a service stage name to a status text and a percentage range: each stage has a base,
    /// and the fraction of bytes processed fills that stage's span. Example: "Upload" with 50 of
    /// 100 bytes gives 62 + 30 × 0.5 = 77. Stages without their own span, such as "Compress" and
    /// "Validate", get a span of 2, so "Validate" moves between 94 and 96; unknown stages use base
    /// 2 and span 2.
    /// </summary>
    private void UpdateCloudBackupProgress(CloudBackupProgress progress)
    {
        CloudBackupStatus = progress.Stage switch
        {
            "Snapshot" => Text("إنشاء لقطة آمنة لقواعد البيانات...", "Creation des instantanes des bases...", "Creating safe database snapshots..."),
            "Compress" => Text("ضغط بيانات المدرسة...", "Compression des donnees...", "Compressing school data..."),
            "Encrypt" => Text("تشفير النسخة محليا...", "Chiffrement local...", "Encrypting locally..."),
            "Upload" => Text("رفع النسخة المشفرة...", "Envoi de la sauvegarde chiffree...", "Uploading encrypted backup..."),
            "Download" => Text("تنزيل النسخة المشفرة...", "Telechargement de la sauvegarde chiffree...", "Downloading encrypted backup..."),
            "Decrypt" => Text("فك التشفير محليا...", "Dechiffrement local...", "Decrypting locally..."),
            "Validate" or "Verify" => Text("التحقق من سلامة النسخة...", "Verification de l'integrite...", "Verifying backup integrity..."),
            _ => Text("تحضير النسخة السحابية...", "Preparation de la sauvegarde cloud...", "Preparing cloud backup...")
        };

        var baseProgress = progress.Stage switch
        {
            "Snapshot" => 5d,
            "Compress" => 35d,
            "Encrypt" => 40d,
            "Upload" => 62d,
            "Download" => 8d,
            "Decrypt" => 74d,
            "Validate" or "Verify" => 94d,
            _ => 2d
        };
        var phaseSpan = progress.Stage switch
        {
            "Snapshot" => 28d,
            "Encrypt" => 20d,
            "Upload" => 30d,
            "Download" => 62d,
            "Decrypt" => 16d,
            _ => 2d
        };
        // A null or non-positive TotalBytes gives a fraction of 0, so the bar sits at the stage
        // base; clamping keeps an over-reported byte count from passing the span.
        var fraction = progress.TotalBytes is > 0
            ? Math.Clamp((double)progress.BytesProcessed / progress.TotalBytes.Value, 0, 1)
            : 0;
        // Capped at 99, so only the completion code in the commands sets 100.
        CloudBackupProgress = Math.Clamp(baseProgress + phaseSpan * fraction, 0, 99);
    }

    /// <summary>
    /// Matches the service text by case-insensitive substring, checking in this order and returning
    /// on the first match; for example, "Storage QUOTA exceeded" gives the storage-limit text. A
    /// message that matches nothing is returned unchanged in every language.
    /// </summary>
    private static string LocalizeCloudBackupMessage(string message)
    {
        if (message.Contains("not enabled", StringComparison.OrdinalIgnoreCase))
        {
            return Text(
                "النسخ الاحتياطي السحابي غير مفعل لهذا الترخيص.",
                "La sauvegarde cloud n'est pas active pour cette licence.",
                "Cloud backup is not active for this license.");
        }

        if (message.Contains("quota", StringComparison.OrdinalIgnoreCase)
            || message.Contains("storage limit", StringComparison.OrdinalIgnoreCase))
        {
            return Text(
                "تم بلوغ مساحة التخزين السحابية. احذف نسخة قديمة أو تواصل مع الدعم لزيادة المساحة.",
                "La limite de stockage cloud est atteinte. Supprimez une ancienne sauvegarde ou contactez le support.",
                "The cloud storage limit has been reached. Delete an older backup or contact support.");
        }

        if (message.Contains("upload is not active", StringComparison.OrdinalIgnoreCase))
        {
            return Text(
                "إنشاء نسخ سحابية جديدة متوقف حاليا، لكن يمكن استرجاع النسخ الموجودة.",
                "La creation de nouvelles sauvegardes est suspendue, mais les sauvegardes existantes restent restaurables.",
                "New cloud backups are currently unavailable, but existing backups can still be restored.");
        }

        if (message.Contains("active license", StringComparison.OrdinalIgnoreCase) || message.Contains("view-only", StringComparison.OrdinalIgnoreCase))
        {
            return Text(
                "يلزم ترخيص نشط لإنشاء نسخة سحابية جديدة. يمكن استرجاع النسخ الموجودة في وضع العرض فقط.",
                "Une licence active est requise pour creer une sauvegarde. Les sauvegardes existantes restent restaurables en lecture seule.",
                "An active license is required to create a backup. Existing backups remain restorable in view-only mode.");
        }

        return message;
    }

    /// <summary>
    /// Resolution gates both permissions, so an unresolved entitlement never grants access or
    /// creation, whatever CanRestore and CanCreate say.
    /// </summary>
    private void ApplyCloudBackupEntitlement(CloudBackupEntitlement entitlement)
    {
        IsCloudBackupStatusResolved = entitlement.IsResolved;
        HasCloudBackupAccess = entitlement.IsResolved && entitlement.CanRestore;
        MayCreateCloudBackup = entitlement.IsResolved && entitlement.CanCreate;
        // Expiry is shown as local yyyy-MM-dd, or null when there is none, which picks the
        // no-expiry wording. The status switch tries its arms in order: "Active" with create
        // permission shows usage and expiry, "Active" without it or "Expired" is restore-only,
        // "Disabled" is the optional-service text, and any other status gets the unavailable text.
        var expiresOn = entitlement.ExpiresOnUtc?.ToLocalTime().ToString("yyyy-MM-dd");
        // Empty when no quota is known. For example, 524288000 bytes used of 5368709120 gives "500
        // MB / 5 GB".
        var storageText = entitlement.StorageQuotaBytes > 0
            ? $"{FormatBytes(entitlement.StorageUsedBytes)} / {FormatBytes(entitlement.StorageQuotaBytes)}"
            : string.Empty;
        (CloudBackupAccessTitle, CloudBackupAccessDetail) = entitlement.Status switch
        {
            "Active" when entitlement.CanCreate => (
                Text("النسخ السحابي مفعل", "Sauvegarde cloud active", "Cloud backup active"),
                string.IsNullOrWhiteSpace(expiresOn)
                    ? string.Format(Text("المساحة المستخدمة: {0} · بدون تاريخ انتهاء", "Stockage utilise : {0} · sans expiration", "Storage used: {0} · no expiry"), storageText)
                    : string.Format(Text("المساحة المستخدمة: {0} · صالح إلى {1}", "Stockage utilise : {0} · actif jusqu'au {1}", "Storage used: {0} · active until {1}"), storageText, expiresOn)),
            "Active" or "Expired" => (
                Text("النسخ السحابي متاح للاسترجاع فقط", "Cloud disponible en restauration uniquement", "Cloud restore-only access"),
                string.Format(Text("يمكن استرجاع النسخ الموجودة. جدد الخدمة لإنشاء نسخ جديدة. المساحة: {0}", "Les sauvegardes existantes restent restaurables. Renouvelez le service pour en creer. Stockage : {0}", "Existing backups remain restorable. Renew the service to create new ones. Storage: {0}"), storageText)),
            "Disabled" => (
                Text("خدمة سحابية اختيارية", "Service cloud optionnel", "Optional cloud service"),
                Text("النسخ السحابي غير مفعل لهذا الترخيص. يمكن تفعيله بعد الشراء.", "La sauvegarde cloud n'est pas active pour cette licence. Elle peut etre activee apres achat.", "Cloud backup is not active for this license. It can be enabled after purchase.")),
            _ => (
                Text("حالة الخدمة غير متاحة", "Etat du service indisponible", "Service status unavailable"),
                Text("تعذر التحقق من الاشتراك السحابي. تحقق من الاتصال ثم أعد المحاولة.", "Impossible de verifier l'abonnement cloud. Verifiez la connexion puis reessayez.", "The cloud subscription could not be verified. Check the connection and try again."))
        };
        // The status mirrors the detail; callers may overwrite it afterwards.
        CloudBackupStatus = CloudBackupAccessDetail;
        // Raised here even if none of the flags changed value, since the generated hooks fire only
        // on an actual change.
        OnPropertyChanged(nameof(CanCreateCloudBackup));
        OnPropertyChanged(nameof(CanRefreshCloudBackups));
        OnPropertyChanged(nameof(ShowCloudBackupLocked));
        OnPropertyChanged(nameof(ShowCloudBackupUnavailable));
        OnPropertyChanged(nameof(ShowCloudBackupEmpty));
    }

    private void OnCloudBackupCollectionChanged()
    {
        OnPropertyChanged(nameof(HasCloudBackups));
        OnPropertyChanged(nameof(ShowCloudBackupEmpty));
    }

    /// <summary>
    /// Uses binary thresholds, and "0.##" drops trailing zeros: 1536 gives "1.5 KB", 3145728 gives
    /// "3 MB". Anything below 1 MB is shown in KB, a negative count as "0 KB", and the decimal
    /// separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
        {
            return $"{bytes / 1024d / 1024 / 1024:0.##} GB";
        }

        if (bytes >= 1024L * 1024)
        {
            return $"{bytes / 1024d / 1024:0.##} MB";
        }

        return $"{Math.Max(0, bytes) / 1024d:0.##} KB";
    }

    [RelayCommand]
    private void OpenCloudBackupUpgrade()
    {
        // Opens only an absolute URI, through the shell's default handler; anything else does
        // nothing.
        if (Uri.TryCreate(_licenseService.CustomerPortalUrl, UriKind.Absolute, out var uri))
        {
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private void OpenBackupFolder()
    {
        // CreateDirectory leaves an existing folder alone and creates a missing one, so the shell
        // always has a folder to open.
        Directory.CreateDirectory(BackupFolder);
        Process.Start(new ProcessStartInfo(BackupFolder) { UseShellExecute = true });
    }

    private async Task ConfirmAndRestoreAsync(string path)
    {
        // The dialog text joins three parts with a blank line between them: the localized confirm
        // text, the safety-copy note, and the file name without its folder.
        var message = string.Join(Environment.NewLine + Environment.NewLine,
            LocalizationManager.Get("Backup_ConfirmRestore"),
            Text("سيتم إنشاء نسخة أمان من قاعدة البيانات الحالية قبل الاسترجاع. بعد الاسترجاع أعد تشغيل البرنامج ليعمل بالبيانات المسترجعة.", "Une copie de sécurité de la base actuelle sera créée avant la restauration. Redémarrez l'application après la restauration.", "A safety copy of the current database will be created before restoring. Restart the app after restore to use the restored data."),
            Path.GetFileName(path));
        // Without a confirmation host, the restore goes ahead without asking.
        if (ConfirmRestoreHost is not null && !await ConfirmRestoreHost(message))
        {
            return;
        }

        await RestoreBackupAsync(path);
    }

    private async Task LoadBackupsAsync()
    {
        // Refills Backups from the service for the current folder. The selection is kept when the
        // same path is still listed; otherwise it moves to the first entry, or to null when the
        // list is empty.
        var backups = await _backupService.GetBackupsAsync(BackupFolder);
        Backups.Clear();
        foreach (var backup in backups)
        {
            Backups.Add(new BackupFileItem(backup));
        }
        if (SelectedBackup is null || Backups.All(backup => backup.Path != SelectedBackup.Path))
        {
            SelectedBackup = Backups.FirstOrDefault();
        }
        // Health, HasBackups and the summary read Backups directly, so they are refreshed after
        // the refill; the summary call also covers a selection that did not change.
        UpdateBackupHealth();
        OnPropertyChanged(nameof(HasBackups));
        UpdateSelectedBackupSummary();
    }

    private void LoadAcademicYears()
    {
        _isLoadingAcademicYears = true;
        CurrentAcademicYear = _academicYearService.CurrentYearLabel;
        AcademicYears.Clear();
        foreach (var year in _academicYearService.GetYears())
        {
            AcademicYears.Add(new AcademicYearItem(year));
        }
        // Selects the active year, or the first listed year when none is active.
        SelectedAcademicYear = AcademicYears.FirstOrDefault(year => year.IsActive) ?? AcademicYears.FirstOrDefault();
        _isLoadingAcademicYears = false;
    }

    private void LoadAcademicYearSuggestions()
    {
        AcademicYearSuggestions.Clear();
        // Based on the local calendar year: in year N the suggestions are the labels
        // AcademicYearDatabaseManager builds for N and N + 1.
        var startYear = DateTime.Today.Year;
        AcademicYearSuggestions.Add(AcademicYearDatabaseManager.GetAcademicYearLabel(startYear));
        AcademicYearSuggestions.Add(AcademicYearDatabaseManager.GetAcademicYearLabel(startYear + 1));
    }

    private void UpdateAcademicYearSuggestion()
    {
        // Shows the normalized form of whatever was typed, without changing the input.
        var label = AcademicYearDatabaseManager.NormalizeLabel(NewAcademicYear);
        AcademicYearSuggestion = string.Format(LocalizationManager.Get("AcademicYear_Suggestion"), label);
    }

    private void UpdateBackupHealth()
    {
        // Treats the first entry as the latest, so the result depends on the order GetBackupsAsync
        // returns.
        var latest = Backups.FirstOrDefault();
        if (latest is null)
        {
            BackupHealthTitle = Text("لا توجد نسخة احتياطية بعد", "Aucune sauvegarde disponible", "No backup yet");
            BackupHealthDetail = Text("أنشئ نسخة احتياطية الآن لحماية بيانات المدرسة.", "Créez une sauvegarde maintenant pour protéger les données de l'école.", "Create a backup now to protect the school data.");
            BackupHealthHint = Text("تحتاج إلى إجراء", "Action recommandée", "Needs attention");
            BackupHealthBrush = "#9D2E2E";
            return;
        }

        var age = DateTime.Now - latest.CreatedAt;
        // Fresh means at most 1.5 days (36 hours) old against local now: a backup 30 hours old is
        // current, one 40 hours old needs review.
        var isFresh = age.TotalDays <= 1.5;
        BackupHealthTitle = isFresh ? Text("النسخ الاحتياطي محدث", "Sauvegarde a jour", "Backup is current") : Text("راجع النسخ الاحتياطي", "Sauvegarde a verifier", "Backup needs review");
        BackupHealthDetail = string.Format(Text("آخر نسخة: {0} في {1} - الحجم {2}", "Derniere sauvegarde : {0} a {1} - taille {2}", "Latest backup: {0} at {1} - size {2}"), latest.DateText, latest.TimeText, latest.SizeText);
        BackupHealthHint = string.Format(Text("{0} نسخة محفوظة", "{0} sauvegarde(s)", "{0} saved backup(s)"), Backups.Count);
        BackupHealthBrush = isFresh ? "#2D6A4F" : "#E09F3E";
    }

    partial void OnSelectedBackupChanged(BackupFileItem? value)
    {
        UpdateSelectedBackupSummary();
    }

    partial void OnNewAcademicYearChanged(string value)
    {
        UpdateAcademicYearSuggestion();
    }

    partial void OnSelectedAcademicYearChanged(AcademicYearItem? value)
    {
        // Ignores changes made while loading, a cleared selection and the active year; any other
        // selection starts a switch at once.
        if (_isLoadingAcademicYears || value is null || value.IsActive)
        {
            return;
        }

        // The task is discarded, so nothing here awaits it or observes its exceptions.
        _ = SwitchAcademicYearAsync(value);
    }

    /// <summary>
    /// Generated ObservableProperty hooks like this one run only when the value actually changes,
    /// and they re-announce the computed properties that depend on the flag.
    /// </summary>
    partial void OnIsCloudBackupBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsCloudBackupIdle));
        OnPropertyChanged(nameof(CanCreateCloudBackup));
        OnPropertyChanged(nameof(CanRefreshCloudBackups));
    }

    partial void OnIsCloudBackupStatusResolvedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCloudBackupLocked));
        OnPropertyChanged(nameof(ShowCloudBackupUnavailable));
        OnPropertyChanged(nameof(ShowCloudBackupEmpty));
    }

    partial void OnHasCloudBackupAccessChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRefreshCloudBackups));
        OnPropertyChanged(nameof(ShowCloudBackupLocked));
        OnPropertyChanged(nameof(ShowCloudBackupEmpty));
    }

    partial void OnMayCreateCloudBackupChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCreateCloudBackup));
    }

    partial void OnNeedsSecureAccountReconnectChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCloudBackupReconnect));
        OnPropertyChanged(nameof(ShowCloudBackupLocked));
        OnPropertyChanged(nameof(ShowCloudBackupUnavailable));
        OnPropertyChanged(nameof(ShowCloudBackupEmpty));
    }

    private void UpdateSelectedBackupSummary()
    {
        // The summary lists file name, date, time and size of the selection, or an instruction
        // when nothing is selected.
        SelectedBackupSummary = SelectedBackup is null
            ? Text("اختر نسخة من السجل أو اختر ملفا من الجهاز.", "Sélectionnez une sauvegarde ou choisissez un fichier.", "Select a backup from history or choose a file.")
            : string.Format(Text("النسخة المحددة: {0} - {1} {2} - {3}", "Sauvegarde sélectionnée : {0} - {1} {2} - {3}", "Selected backup: {0} - {1} {2} - {3}"), SelectedBackup.FileName, SelectedBackup.DateText, SelectedBackup.TimeText, SelectedBackup.SizeText);
    }

    private void UpdateLicenseState(LicenseValidationResult result)
    {
        // Checked independently of validity, so an invalid or expired license file can still be
        // removed.
        CanUnregisterLicense = File.Exists(LicensePath);
        // A null License is treated as invalid even when IsValid is true.
        if (!result.IsValid || result.License is null)
        {
            LicenseStatusTitle = Text("غير مفعل", "Non activée", "Not activated");
            LicenseStatusDetail = result.Message;
            LicenseStatusBrush = "#9D2E2E";
            LicenseStatusIcon = "ShieldOffOutline";
            LicenseCustomerName = "-";
            LicenseEdition = "-";
            LicenseIssuedOn = "-";
            LicenseExpiresOn = "-";
            LicenseMaxUsers = "-";
            LicenseFeatures = "-";
            return;
        }

        var license = result.License;
        var presentation = LicensePresentation.FromValidation(result);
        LicenseStatusTitle = presentation.Title;
        LicenseStatusDetail = presentation.Detail;
        LicenseStatusBrush = presentation.Brush;
        LicenseStatusIcon = presentation.Icon;
        LicenseCustomerName = license.CustomerName;
        LicenseEdition = FormatLicenseEdition(license.Edition);
        LicenseIssuedOn = license.IssuedOnUtc.ToLocalTime().ToString("yyyy-MM-dd");
        LicenseExpiresOn = license.ExpiresOnUtc?.ToLocalTime().ToString("yyyy-MM-dd") ?? Text("دائم", "Illimitee", "Never");
        // Zero or negative MaxUsers is shown as unlimited; an empty feature list is shown as all
        // features.
        LicenseMaxUsers = license.MaxUsers <= 0 ? Text("غير محدود", "Illimite", "Unlimited") : license.MaxUsers.ToString();
        LicenseFeatures = license.Features.Length == 0 ? Text("كل الميزات", "Toutes les fonctions", "All features") : string.Join(", ", license.Features);
    }

    private void Audit(string action, params (string Key, string Value)[] details)
    {
        // Each detail becomes Key=Value separated by spaces; a blank value logs as "-", so
        // ("Path", "") gives "Path=-".
        var detailText = string.Join(" ", details.Select(item => $"{item.Key}={Sanitize(item.Value)}"));
        // With no current user, the line logs User=system and Role=-.
        Log.Information("AUDIT {Action} User={User} Role={Role} {Details}", action, _currentUser.User?.Username ?? "system", _currentUser.User?.Role.ToString() ?? "-", detailText);
    }

    private static string Sanitize(string value)
    {
        // Environment.NewLine is replaced first, then any lone CR or LF, so each audit entry stays
        // on one log line.
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Replace(Environment.NewLine, " ").Replace('\r', ' ').Replace('\n', ' ');
    }

    private static string FormatLicenseEdition(string? edition)
    {
        // Trims, then matches the upper-cased value: " monthly " gives "1 month". An unmatched
        // edition is returned trimmed but in its original case.
        var value = edition?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }

        return value.ToUpperInvariant() switch
        {
            "TRIAL" or "3 DAYS TRIAL" or "3 DAY TRIAL" => Text("تجربة 3 أيام", "Essai 3 jours", "3 days trial"),
            "ONE_MONTH" or "1 MONTH" or "MONTHLY" => Text("شهر واحد", "1 mois", "1 month"),
            "6 MONTH" or "SIX_MONTHS" or "SEMIANNUAL" or "6 MONTHS" => Text("6 أشهر", "6 mois", "6 months"),
            "ONE_YEAR" or "STANDARD" or "1 YEAR" or "ANNUAL" or "PRO" => Text("سنة واحدة", "1 an", "1 year"),
            "PERMANENT" or "FOREVER" or "LIFETIME" => Text("دائم", "Définitive", "Forever"),
            _ => value
        };
    }

    private static string LocalizeBackupMessage(string message)
    {
        // Exact matches only; the English slot returns the original message.
        return message switch
        {
            "Database file was not found." => Text("لم يتم العثور على ملف قاعدة البيانات.", "Le fichier de base de données est introuvable.", message),
            "Backup file was not found." => Text("لم يتم العثور على ملف النسخة الاحتياطية.", "Le fichier de sauvegarde est introuvable.", message),
            "Could not create safety backup before restore." => Text("تعذر إنشاء نسخة أمان قبل الاسترجاع.", "Impossible de créer une sauvegarde de sécurité avant la restauration.", message),
            "The selected file is not a valid Madrasati database backup." => Text("الملف المحدد ليس نسخة احتياطية صالحة لمدرستي.", "Le fichier sélectionné n'est pas une sauvegarde Madrasati valide.", message),
            _ => message
        };
    }

    private static string LocalizeAcademicYearMessage(string message)
    {
        // Exact matches map to localization keys; anything else is shown as the service wrote it.
        return message switch
        {
            "Academic year already exists." => LocalizationManager.Get("AcademicYear_AlreadyExists"),
            "Academic year database was not found." => LocalizationManager.Get("AcademicYear_NotFound"),
            "Cannot create the legacy database." => LocalizationManager.Get("AcademicYear_CannotCreateLegacy"),
            _ => message
        };
    }

    private static string Text(string ar, string fr, string en)
    {
        // Any language other than Arabic and French falls back to English; the Arabic text passes
        // through FixArabicText.
        return LocalizationManager.Current switch
        {
            AppLanguage.Arabic => FixArabicText(ar),
            AppLanguage.French => fr,
            _ => en
        };
    }

    /// <summary>
    /// If the text contains 'Ø' or 'Ù', each character is turned into its Latin-1 byte and the
    /// bytes are read back as UTF-8. Text without those characters is returned as is, and any
    /// exception returns the input unchanged.
    /// </summary>
    private static string FixArabicText(string value)
    {
        if (!value.Contains('Ø') && !value.Contains('Ù'))
        {
            return value;
        }

        try
        {
            return Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(value));
        }
        catch
        {
            return value;
        }
    }
}
