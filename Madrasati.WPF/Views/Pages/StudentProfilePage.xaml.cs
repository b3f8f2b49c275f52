/*
 * Gives the student view model a way to open StudentEditDialog, set as a host when the DataContext
 * changes.
 */
using System.Windows;
using System.Windows.Controls;
using Madrasati.WPF.ViewModels.Pages;

namespace Madrasati.WPF.Views.Pages;

public partial class StudentProfilePage : UserControl
{
    public StudentProfilePage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is StudentProfileViewModel viewModel)
        {
            // This answers true only when Save closed the dialog, which needs a first and a last
            // name; cancelling answers false.
            viewModel.EditDialogHost = editor => Task.FromResult(
                new StudentEditDialog(editor) { Owner = Window.GetWindow(this) }.ShowDialog() == true);
        }
    }
}
