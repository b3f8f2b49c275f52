/*
 * The view model loads the accounts and checks the sign-in. The window hands it the password
 * straight from the PasswordBox, because PasswordBox.Password cannot be bound.
 */
using System.Windows;
using Madrasati.WPF.ViewModels;

namespace Madrasati.WPF.Views;

/// <summary>
/// The sign-in; it closes with true once an account has signed in.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm;

    public LoginWindow(LoginViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        // The accounts are loaded only after the window is shown, and the password box takes focus
        // once they are in.
        Loaded += async (_, _) =>
        {
            await vm.LoadUsersAsync();
            PasswordBox.Focus();
        };
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (await _vm.LoginAsync(PasswordBox.Password))
        {
            DialogResult = true;
            return;
        }

        // After a failed sign-in the password box is emptied for the next try.
        PasswordBox.Clear();
    }

    private void AdminRecovery_Click(object sender, RoutedEventArgs e)
    {
        // The recovery window gets this same view model, so both windows work on one state.
        new AdminRecoveryWindow(_vm) { Owner = this }.ShowDialog();
    }
}
