using System.Windows;
using Madrasati.WPF.ViewModels.Pages;

namespace Madrasati.WPF.Views;

public partial class StudentEditDialog : Window
{
    private readonly StudentEditViewModel _vm;

    public StudentEditDialog(StudentEditViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A student needs a first and a last name; the dialog stays open until both are given.
        if (_vm.IsValid)
        {
            DialogResult = true;
        }
    }
}
