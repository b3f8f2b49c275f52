/*
 * Shared confirmation used by the pages' hosts. ConfirmAsync builds and shows it, and
 * ConfirmDeleteAsync fills in the localized delete caption and button.
 */
using System.Windows;
using Madrasati.WPF.Helpers;

namespace Madrasati.WPF.Views;

/// <summary>
/// A modal confirmation with a caption, a message and a confirm button; Cancel or closing the
/// window answers false.
/// </summary>
public partial class ProfessionalMessageDialog : Window
{
    public ProfessionalMessageDialog(string caption, string message, string confirmText)
    {
        InitializeComponent();
        Title = caption;
        MessageText.Text = message;
        ConfirmButton.Content = confirmText;
    }

    public static Task<bool> ConfirmAsync(Window? owner, string caption, string message, string confirmText)
    {
        var dialog = new ProfessionalMessageDialog(caption, message, confirmText);
        // A null owner leaves the dialog without an owner window.
        if (owner is not null)
        {
            dialog.Owner = owner;
        }

        // ShowDialog blocks until the dialog closes, so the task is already finished. The Task
        // shape only lets view models await it.
        return Task.FromResult(dialog.ShowDialog() == true);
    }

    public static Task<bool> ConfirmDeleteAsync(Window? owner, string message)
    {
        // Both the caption and the button text come from localization; only the message is
        // supplied by the caller.
        return ConfirmAsync(owner, LocalizationManager.Get("Common_ConfirmDelete"), message, LocalizationManager.Get("Common_Delete"));
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a modal window closes it, so ShowDialog returns true.
        DialogResult = true;
    }
}
