/*
 * Fills the settings view model's host delegates: file pickers, confirmations, clipboard copy,
 * application restart and account reconnection. This is how that view model reaches windows and
 * the App without knowing about them.
 */
using System.Windows;
using System.Windows.Controls;
using Madrasati.WPF.Helpers;
using Madrasati.WPF.ViewModels.Pages;
using Microsoft.Win32;

namespace Madrasati.WPF.Views.Pages;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// The pickers answer an empty path when cancelled; the confirmations use the shared dialog.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Any other DataContext, null included, leaves every host unassigned.
        if (e.NewValue is not SettingsViewModel vm)
        {
            return;
        }

        // The backup picker opens in the folder the view model passes in. The license picker gets
        // none, so the dialog picks its own starting folder.
        vm.PickBackupFileHost = folder => PickFileAsync("Settings_RestoreFromFile", "Settings_BackupFileFilter", folder);
        vm.PickLicenseFileHost = () => PickFileAsync("License_Import", "Common_LicenseFileFilter", null);
        vm.ConfirmRestoreHost = message => ConfirmAsync("Settings_Restore", message);
        vm.ConfirmDeleteCloudBackupHost = message => ProfessionalMessageDialog.ConfirmDeleteAsync(Window.GetWindow(this), message);
        vm.ConfirmRestartHost = message => ConfirmAsync("Settings_Restart", message);
        vm.ConfirmUnregisterLicenseHost = message => ConfirmAsync("License_Unregister", message);
        vm.CopyTextHost = text => FastClipboard.TrySetText(text, Window.GetWindow(this));
        // When Application.Current is not this program's App, restart does nothing.
        vm.RestartApplicationHost = () => (Application.Current as App)?.Restart();
        // Without the App, reconnection shows nothing and answers false.
        vm.ReconnectWellaliaAccountHost = () => Application.Current is App app
            ? app.ShowSecureAccountReconnectAsync(Window.GetWindow(this))
            : Task.FromResult(false);
    }

    /// <summary>
    /// A null folder becomes an empty InitialDirectory.
    /// </summary>
    private Task<string> PickFileAsync(string titleKey, string filterKey, string? folder)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationManager.Get(titleKey),
            Filter = LocalizationManager.Get(filterKey),
            InitialDirectory = folder ?? string.Empty
        };

        return Task.FromResult(dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : string.Empty);
    }

    private Task<bool> ConfirmAsync(string actionKey, string message)
    {
        var action = LocalizationManager.Get(actionKey);
        // The localized action serves as both the caption and the confirm button. For example,
        // "Settings_Restore" puts the same word on the title and on the button.
        return ProfessionalMessageDialog.ConfirmAsync(Window.GetWindow(this), action, message, action);
    }
}
