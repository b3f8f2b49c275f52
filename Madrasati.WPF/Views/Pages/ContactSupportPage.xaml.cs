/*
 * Code-behind for the contact support page. It gives its view model a copy callback that goes
 * through FastClipboard.
 */
using System.Windows.Controls;
using Madrasati.WPF.Helpers;
using Madrasati.WPF.ViewModels.Pages;

namespace Madrasati.WPF.Views.Pages;

public partial class ContactSupportPage : UserControl
{
    public ContactSupportPage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is ContactSupportViewModel vm)
        {
            // The window lookup runs on every copy, so it uses whichever window hosts the page at
            // that moment.
            vm.CopyTextHost = text => FastClipboard.TrySetText(text, System.Windows.Window.GetWindow(this));
        }
    }
}
