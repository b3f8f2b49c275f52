/*
 * Code-behind for the license management page. It supplies host callbacks for picking a license
 * file, confirming unregistration, copying text, reconnecting the account and downloading an
 * update. The download callback shows a progress window and runs the view model's download with a
 * token that the window's cancel button triggers. It then leaves the final status on screen
 * briefly before closing the window.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Madrasati.Services.Licensing;
using Madrasati.WPF.Helpers;
using Microsoft.Win32;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Madrasati.WPF.Views.Pages;

public partial class LicenseManagementPage : UserControl
{
    public LicenseManagementPage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not ViewModels.Pages.LicenseManagementViewModel vm)
        {
            return;
        }

        vm.PickLicenseFileHost = PickLicenseFileAsync;
        vm.ConfirmUnregisterLicenseHost = ConfirmUnregisterLicenseAsync;
        vm.CopyTextHost = CopyText;
        // The lambda captures this vm, so the download runs against it even if the data context
        // changes later.
        vm.DownloadUpdateHost = update => ShowDownloadWindowAsync(vm, update);
        vm.ReconnectWellaliaAccountHost = ShowSecureAccountReconnectAsync;
    }

    private Task<bool> ShowSecureAccountReconnectAsync()
    {
        // When the current application is not App, reconnecting reports false and shows nothing.
        return Application.Current is not App app
            ? Task.FromResult(false)
            : app.ShowSecureAccountReconnectAsync(Window.GetWindow(this));
    }

    private Task<string?> PickLicenseFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationManager.Get("License_Import"),
            Filter = LocalizationManager.Get("Common_LicenseFileFilter")
        };

        // The dialog is modal, so the task has already completed. It holds the chosen path, or
        // null if the user cancelled.
        return Task.FromResult(dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    private Task<bool> ConfirmUnregisterLicenseAsync(string message)
    {
        return ProfessionalMessageDialog.ConfirmAsync(
            Window.GetWindow(this),
            LocalizationManager.Get("License_Unregister"),
            message,
            LocalizationManager.Get("License_Unregister"));
    }

    private bool CopyText(string text)
    {
        return FastClipboard.TrySetText(text, Window.GetWindow(this));
    }

    private async Task<SoftwareUpdateDownloadResult> ShowDownloadWindowAsync(
        ViewModels.Pages.LicenseManagementViewModel vm,
        SoftwareUpdateCheckResult update)
    {
        // The using declaration disposes the token source once the method finishes, on success,
        // cancellation or error alike.
        using var cancellation = new CancellationTokenSource();
        var window = new UpdateDownloadWindow
        {
            ShowInTaskbar = false
        };

        var owner = Window.GetWindow(this);
        if (owner is not null)
        {
            window.Owner = owner;
        }

        window.CancelRequested += (_, _) => cancellation.Cancel();

        // Progress captures the synchronization context when it is created here on the UI thread.
        // Reports raised during the download are therefore posted back to that thread for
        // ReportProgress.
        var progress = new Progress<SoftwareUpdateDownloadProgress>(window.ReportProgress);
        window.Show();

        try
        {
            var result = await vm.DownloadUpdateWithProgressAsync(update, progress, cancellation.Token);
            window.ReportCompleted(result);
            // The pause keeps the final status readable: 550 ms after a successful download and
            // 1300 ms after a failed one.
            await Task.Delay(result.IsDownloaded ? 550 : 1300);
            return result;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter catches only cancellations requested through the window, and any other
            // OperationCanceledException propagates. The cancelled result reports not downloaded,
            // carries the update's version, and is shown for 700 ms.
            var cancelled = new SoftwareUpdateDownloadResult(
                false,
                LocalizationManager.Get("Update_DownloadCancelled"),
                string.Empty,
                update.Version,
                null);
            window.ReportCompleted(cancelled);
            await Task.Delay(700);
            return cancelled;
        }
        finally
        {
            // The finally block also runs when the download throws. The visibility check skips
            // closing a window the user has already closed.
            if (window.IsVisible)
            {
                window.Close();
            }
        }
    }
}
