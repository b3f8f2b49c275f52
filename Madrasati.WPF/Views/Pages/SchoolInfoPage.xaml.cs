/*
 * Lets the view model ask for a logo file without knowing about WPF dialogs. The picker is handed
 * to it as a host delegate when the DataContext becomes a SchoolInfoViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using Madrasati.WPF.Helpers;
using Madrasati.WPF.ViewModels.Pages;
using Microsoft.Win32;

namespace Madrasati.WPF.Views.Pages;

public partial class SchoolInfoPage : UserControl
{
    public SchoolInfoPage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is SchoolInfoViewModel viewModel)
        {
            viewModel.PickLogoFileHost = PickLogoFileAsync;
        }
    }

    private Task<string?> PickLogoFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationManager.Get("School_BrowseLogo"),
            Filter = LocalizationManager.Get("School_LogoFileFilter")
        };

        // The dialog is modal, so the task is already complete when it is returned. Its value is
        // null when the dialog is cancelled or closed.
        return Task.FromResult(dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null);
    }
}
