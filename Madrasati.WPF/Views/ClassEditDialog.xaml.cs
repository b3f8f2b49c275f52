using System.Windows;
using Madrasati.WPF.ViewModels.Pages;

namespace Madrasati.WPF.Views;

public partial class ClassEditDialog : Window
{
    private readonly ClassEditViewModel _vm;

    public ClassEditDialog(ClassEditViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A class needs a name; the dialog stays open until one is given.
        if (_vm.IsValid)
        {
            DialogResult = true;
        }
    }
}
