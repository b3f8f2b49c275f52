using System.Windows;
using Madrasati.WPF.ViewModels.Pages;

namespace Madrasati.WPF.Views;

public partial class HifzSessionEditDialog : Window
{
    private readonly HifzSessionEditViewModel _vm;

    public HifzSessionEditDialog(HifzSessionEditViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A session needs a student, a surah and a range inside it; the dialog stays open until
        // they are given.
        if (_vm.IsValid)
        {
            DialogResult = true;
        }
    }
}
