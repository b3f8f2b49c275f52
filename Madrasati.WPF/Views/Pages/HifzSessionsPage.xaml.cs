/*
 * Gives its view model the dialogs it cannot open itself, as host delegates set when the
 * DataContext changes. A double-click on the grid runs the edit command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Madrasati.WPF.ViewModels.Pages;

namespace Madrasati.WPF.Views.Pages;

public partial class HifzSessionsPage : UserControl
{
    public HifzSessionsPage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is HifzSessionsViewModel viewModel)
        {
            // This answers true only when Save closed the dialog, which needs a valid session;
            // Cancel or closing the window answers false. The owner window is looked up when the
            // host is called, not when it is set.
            viewModel.EditDialogHost = editor => Task.FromResult(
                new HifzSessionEditDialog(editor) { Owner = Window.GetWindow(this) }.ShowDialog() == true);
            viewModel.ConfirmDialogHost = message => ProfessionalMessageDialog.ConfirmDeleteAsync(Window.GetWindow(this), message);
        }
    }

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click does nothing while the edit command cannot execute.
        if (DataContext is HifzSessionsViewModel viewModel && viewModel.EditCommand.CanExecute(null))
            viewModel.EditCommand.Execute(null);
    }
}
