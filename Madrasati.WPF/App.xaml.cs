using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Madrasati.Data;
using Madrasati.Domain.Licensing;
using Madrasati.Services;
using Madrasati.Services.Auth;
using Madrasati.Services.Backup;
using Madrasati.Services.Licensing;
using Madrasati.Services.Settings;
using Madrasati.WPF.Helpers;
using Madrasati.WPF.ViewModels;
using Madrasati.WPF.ViewModels.Pages;
using Madrasati.WPF.Views;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Madrasati.WPF;

public partial class App : Application
{
    private ServiceProvider? _services;

    /// <summary>
    /// The order is fixed: the log first, then a staged cloud restore before any database opens,
    /// the active academic year's database, the saved language, the licence, the first-run setup
    /// and the sign-in. Closing any of the start windows ends the program.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var appDataFolder = AppDiagnostics.AppDataFolder;
        // AuditLogService reads the audit lines back from logs/app-*.log; the default output
        // template writes the timestamp first and the message text unquoted.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(appDataFolder, "logs", "app-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unhandled error");
            MessageBox.Show(args.Exception.Message, "Madrasati", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        // Every window, dialogs included, gets the language's direction and the licence's
        // read-only guard when it loads.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                LocalizationManager.ApplyToWindow((Window)sender);
                LicenseWriteGuard.Attach((Window)sender);
            }));
        // The main window's pages are made when shown, after the window has loaded, so each page
        // gets the guard as it loads.
        EventManager.RegisterClassHandler(typeof(UserControl), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => LicenseWriteGuard.Apply((UserControl)sender, TryGetLicenseAccessState()?.IsReadOnly == true)));

        var splashText = new TextBlock { Margin = new Thickness(40, 30, 40, 30), FontSize = 16, Text = "Madrasati" };
        var splash = new Window
        {
            Content = splashText,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        splash.Show();
        try
        {
            try
            {
                await PendingCloudRestoreApplier.ApplyIfPendingAsync(appDataFolder);
            }
            catch (Exception ex)
            {
                // The databases are rolled back and the staged restore is kept for the next start,
                // so this start goes on with the current data.
                Log.Error(ex, "The pending cloud restore could not be applied");
                MessageBox.Show(ex.Message, "Madrasati", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            _services = new ServiceCollection()
                .AddDataLayer(AcademicYearDatabaseManager.GetActiveDatabasePath(appDataFolder))
                .AddServices()
                .AddViewModels()
                .BuildServiceProvider();
            await _services.MigrateDatabaseAsync();
            await _services.WarmupCachesAsync(key =>
            {
                splashText.Text = LocalizationManager.Get(key);
                return Task.CompletedTask;
            });

            var settingsService = _services.GetRequiredService<ISettingsService>();
            LocalizationManager.Apply((await settingsService.GetAsync()).Language);

            // The licence service sets the shared access state on each validation: writable, or
            // read-only when the licence allows only viewing.
            var licenseService = _services.GetRequiredService<ILicenseService>();
            var license = await licenseService.ValidateCurrentLicenseAsync("Startup");
            splash.Close();
            if (!license.IsValid && !license.IsExpiredReadOnly
                && new ActivationWindow(licenseService).ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            if (await settingsService.IsFirstRunAsync()
                && new FirstRunWindow(settingsService, _services.GetRequiredService<IAuthService>()).ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            if (new LoginWindow(_services.GetRequiredService<LoginViewModel>()).ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            MainWindow = new MainWindow(_services);
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
            await RunBackgroundJobsAsync(_services);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "The program could not start");
            splash.Close();
            MessageBox.Show(ex.Message, "Madrasati", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// The jobs the backup services leave to the program: the cloud backup when one is due, and
    /// the local backups past the retention removed. A failure is logged and the program goes on.
    /// </summary>
    private static async Task RunBackgroundJobsAsync(IServiceProvider services)
    {
        try
        {
            await services.GetRequiredService<ICloudBackupService>().CreateAutomaticBackupIfDueAsync();
            await services.GetRequiredService<IBackupService>().CleanupOldBackupsAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "A background backup job failed");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// Null until the container is built, so windows shown before it are not guarded.
    /// </summary>
    public ILicenseAccessState? TryGetLicenseAccessState() => _services?.GetService<ILicenseAccessState>();

    /// <summary>
    /// The account window in reconnect mode; true when the account was signed in again.
    /// </summary>
    public Task<bool> ShowSecureAccountReconnectAsync(Window? owner)
    {
        if (_services is null)
            return Task.FromResult(false);

        var window = new ActivationWindow(_services.GetRequiredService<ILicenseService>(), reconnect: true) { Owner = owner };
        return Task.FromResult(window.ShowDialog() == true);
    }

    /// <summary>
    /// Starts a new instance and ends this one, so a switched academic year or a restored backup
    /// is opened from the start.
    /// </summary>
    public void Restart()
    {
        Process.Start(Environment.ProcessPath!);
        Shutdown();
    }
}

internal static class ViewModelRegistration
{
    public static IServiceCollection AddViewModels(this IServiceCollection services)
    {
        services.AddTransient<LoginViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<StudentProfileViewModel>();
        services.AddTransient<ClassesViewModel>();
        services.AddTransient<AttendanceViewModel>();
        services.AddTransient<HifzSessionsViewModel>();
        services.AddTransient<HifzSessionEditViewModel>();
        services.AddSingleton<Func<HifzSessionEditViewModel>>(provider => provider.GetRequiredService<HifzSessionEditViewModel>);
        services.AddTransient<CertificatesViewModel>();
        services.AddTransient<BillingPlansViewModel>();
        services.AddTransient<AuditLogViewModel>();
        services.AddTransient<SchoolInfoViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<LicenseManagementViewModel>();
        services.AddTransient<ContactSupportViewModel>();
        return services;
    }
}
