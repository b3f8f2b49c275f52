/*
 * Loads the school details from the settings service into bindable properties, writes them back
 * trimmed, and lets the user import or clear a school logo. Every command that changes data first
 * requires an active administrator and a license that is not read-only, and checks again around
 * its slower steps. A logo import asks the host-supplied picker for a file, renders it into a
 * 512-pixel square PNG under local application data, and then persists it through SaveAsync. If
 * the import fails, the previous path is restored and the staged file is deleted. Audit entries
 * are written through Serilog.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Domain.Entities;
using Madrasati.Services.Settings;
using Madrasati.Services.Security;
using Madrasati.Domain.Licensing;
using Madrasati.WPF.Helpers;
using Microsoft.Win32;
using Serilog;

namespace Madrasati.WPF.ViewModels.Pages;

public partial class SchoolInfoViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly ICurrentUserContext _currentUser;
    private readonly ILicenseAccessState _licenseAccessState;

    [ObservableProperty] private string _schoolName = string.Empty;
    [ObservableProperty] private string _schoolNameAr = string.Empty;
    [ObservableProperty] private string _schoolAddress = string.Empty;
    [ObservableProperty] private string _schoolPhone = string.Empty;
    [ObservableProperty] private string _schoolEmail = string.Empty;
    [ObservableProperty] private string _principalName = string.Empty;
    [ObservableProperty] private string _academicYearLabel = string.Empty;
    [ObservableProperty] private string _defaultCity = string.Empty;
    [ObservableProperty] private string _defaultCountry = string.Empty;
    [ObservableProperty] private string _logoPath = string.Empty;

    public Func<Task<string?>>? PickLogoFileHost { get; set; }

    public SchoolInfoViewModel(
        ISettingsService settingsService,
        ICurrentUserContext currentUser,
        ILicenseAccessState licenseAccessState)
    {
        _settingsService = settingsService;
        _currentUser = currentUser;
        _licenseAccessState = licenseAccessState;
        // The load is not awaited, so the properties can stay empty for a moment, and any
        // exception from GetAsync stays inside the discarded task.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        var s = await _settingsService.GetAsync();
        SchoolName = s.SchoolName;
        SchoolNameAr = s.SchoolNameAr;
        SchoolAddress = s.SchoolAddress;
        SchoolPhone = s.SchoolPhone;
        SchoolEmail = s.SchoolEmail;
        PrincipalName = s.PrincipalName;
        AcademicYearLabel = s.AcademicYearLabel;
        DefaultCity = s.DefaultCity;
        DefaultCountry = s.DefaultCountry;
        // A stored null logo becomes an empty string for binding, and SaveAsync turns a blank
        // value back into null.
        LogoPath = s.LogoPath ?? string.Empty;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The check runs before IsBusy is set, so a rejected call never changes the busy state.
        EnsureCanModifySchoolInfo();
        IsBusy = true;
        try
        {
            // The settings are fetched again and only these fields are overwritten, so any other
            // stored settings keep their current values.
            var settings = await _settingsService.GetAsync();
            settings.SchoolName = SchoolName.Trim();
            settings.SchoolNameAr = SchoolNameAr.Trim();
            settings.SchoolAddress = SchoolAddress.Trim();
            settings.SchoolPhone = SchoolPhone.Trim();
            settings.SchoolEmail = SchoolEmail.Trim();
            settings.PrincipalName = PrincipalName.Trim();
            settings.AcademicYearLabel = AcademicYearLabel.Trim();
            settings.DefaultCity = DefaultCity.Trim();
            settings.DefaultCountry = DefaultCountry.Trim();
            settings.LogoPath = string.IsNullOrWhiteSpace(LogoPath) ? null : LogoPath.Trim();
            // The access check is repeated after the await, because the user or license state may
            // have changed while GetAsync ran; throwing here skips the write.
            EnsureCanModifySchoolInfo();

            await _settingsService.SaveAsync(settings);
            Audit("SchoolInfoChanged",
                ("SchoolName", settings.SchoolName),
                ("Principal", settings.PrincipalName));
            SetStatus(LocalizationManager.Get("Common_Saved"), true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task BrowseLogoAsync()
    {
        EnsureCanModifySchoolInfo();
        // If no picker delegate has been assigned, the command does nothing.
        if (PickLogoFileHost is null)
            return;

        var picked = await PickLogoFileHost();
        if (string.IsNullOrWhiteSpace(picked))
            return;

        // The current path is kept so the catch block can put it back if any later step throws.
        var previousLogoPath = LogoPath;
        string? stagedLogoPath = null;

        try
        {
            EnsureCanModifySchoolInfo();
            stagedLogoPath = ResizeAndStoreLogo(picked);
            EnsureCanModifySchoolInfo();
            LogoPath = stagedLogoPath;

            // SaveAsync checks access again and persists the new path; if it throws, the catch
            // below reverts LogoPath and deletes the new file.
            await SaveAsync();

            Audit(
                "SchoolLogoImported",
                ("LogoPath", LogoPath));

            SetStatus(LocalizationManager.Get("Settings_LogoImported"), true);
        }
        catch
        {
            LogoPath = previousLogoPath;
            TryDeleteStagedLogo(stagedLogoPath);

            SetStatus(
                LocalizationManager.Get("Settings_LogoImportFailed"),
                false);
        }
    }

    [RelayCommand]
    private async Task ClearLogoAsync()
    {
        EnsureCanModifySchoolInfo();
        // SaveAsync stores this empty value as null.
        LogoPath = string.Empty;
        await SaveAsync();
        Audit("SchoolLogoCleared");
    }

    /// <summary>
    /// Resizes and stores the selected logo.
    /// </summary>
    private static string ResizeAndStoreLogo(string sourcePath)
    {
        var assetFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Madrasati",
            "Assets");

        Directory.CreateDirectory(assetFolder);

        // A fresh GUID in the name gives each import its own file, so a failed import never
        // overwrites the logo that is currently in use.
        var outputPath = Path.Combine(
            assetFolder,
            $"school-logo-{Guid.NewGuid():N}.png");

        var bitmap = new System.Windows.Media.Imaging.BitmapImage();

        bitmap.BeginInit();
        // OnLoad reads the whole file during EndInit, so the source file is not held open
        // afterwards; Freeze then makes the bitmap immutable.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(sourcePath, UriKind.Absolute);
        bitmap.DecodePixelWidth = 512;
        bitmap.EndInit();
        bitmap.Freeze();

        var visual = new System.Windows.Media.DrawingVisual();

        using (var context = visual.RenderOpen())
        {
            // The full 512-by-512 canvas is painted transparent; this forms the background of the
            // margins left around a logo that is not square.
            context.DrawRectangle(
                System.Windows.Media.Brushes.Transparent,
                null,
                new System.Windows.Rect(0, 0, 512, 512));

            // Width and Height are in device-independent units, so they depend on the image's DPI.
            // For example, a decoded 512×256 image at 96 DPI gives ratio = min(1, 2) = 1, a size
            // of 512×256, x = 0 and y = 128, which centres it vertically.
            var ratio = Math.Min(
                512d / bitmap.Width,
                512d / bitmap.Height);

            var width = bitmap.Width * ratio;
            var height = bitmap.Height * ratio;
            var x = (512 - width) / 2;
            var y = (512 - height) / 2;

            context.DrawImage(
                bitmap,
                new System.Windows.Rect(
                    x,
                    y,
                    width,
                    height));
        }

        // At 96 DPI one unit equals one pixel, so the PNG is exactly 512×512; Pbgra32 keeps the
        // alpha channel for the transparent margins.
        var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(
            512,
            512,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);

        rendered.Render(visual);

        var encoder =
            new System.Windows.Media.Imaging.PngBitmapEncoder();

        encoder.Frames.Add(
            System.Windows.Media.Imaging.BitmapFrame.Create(
                rendered));

        try
        {
            using var output =
                File.Create(outputPath);

            encoder.Save(output);
        }
        catch
        {
            // A partly written file is removed before the error is rethrown to the caller.
            TryDeleteStagedLogo(outputPath);
            throw;
        }

        return outputPath;
    }

    private void EnsureCanModifySchoolInfo()
    {
        // A missing user, an inactive user, or a user who is not an administrator is rejected
        // before the license is checked, so a role failure takes priority.
        if (_currentUser.User?.IsActive != true || !_currentUser.IsAdmin)
        {
            throw new UnauthorizedAccessException(
                "Only administrators can modify school information.");
        }

        if (!_licenseAccessState.IsReadOnly)
            return;

        // A default message is used when the license state gives no reason.
        throw new LicenseReadOnlyException(
            string.IsNullOrWhiteSpace(_licenseAccessState.Reason)
                ? "License has expired. Read-only mode is enabled."
                : _licenseAccessState.Reason);
    }

    private static void TryDeleteStagedLogo(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        // Only IO and access errors are ignored here; any other exception still propagates.
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException)
        {
            // Cleanup is best-effort.
        }
        catch (UnauthorizedAccessException)
        {
            // Cleanup is best-effort.
        }
    }

    private void Audit(string action, params (string Key, string? Value)[] details)
    {
        // For example, Audit("X", ("SchoolName", "North"), ("Principal", null)) produces
        // "SchoolName=North Principal=-".
        var text = string.Join(" ", details.Select(item => $"{item.Key}={Sanitize(item.Value)}"));
        // With no current user, the entry is logged as "system" with the role "-".
        Log.Information("AUDIT {Action} User={User} Role={Role} {Details}", action, _currentUser.User?.Username ?? "system", _currentUser.User?.Role.ToString() ?? "-", text);
    }

    private static string Sanitize(string? value)
    {
        // Environment.NewLine is replaced first, then any lone CR or LF, so a multi-line value
        // stays on one audit line; a blank value becomes "-".
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Replace(Environment.NewLine, " ").Replace('\r', ' ').Replace('\n', ' ');
    }
}
