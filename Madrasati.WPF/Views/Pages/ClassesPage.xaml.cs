/*
 * Code-behind for the classes page. It gives the view model callbacks for the edit dialog and for
 * delete confirmation, and opens the editor on double-click. It also keeps the view model's
 * SelectedClass in step with right-clicks on grid rows or on the page background.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Madrasati.Domain.Entities;
using Madrasati.WPF.ViewModels.Pages;

namespace Madrasati.WPF.Views.Pages;

public partial class ClassesPage
{
    public ClassesPage()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is ClassesViewModel viewModel)
        {
            viewModel.EditDialogHost = ShowEditDialogAsync;
            viewModel.ConfirmDialogHost = ConfirmAsync;
        }
    }

    private Task<bool> ShowEditDialogAsync(ClassEditViewModel viewModel)
    {
        var dialog = new ClassEditDialog(viewModel)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };

        // ShowDialog blocks until the dialog closes, so the returned task has already completed.
        // Only an explicit true counts as a save; a false or null result yields false.
        return Task.FromResult(dialog.ShowDialog() == true);
    }

    private Task<bool> ConfirmAsync(string message)
    {
        return ProfessionalMessageDialog.ConfirmDeleteAsync(
            System.Windows.Window.GetWindow(this),
            message);
    }

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Any double-click in the grid runs the edit command, but only when the user may manage
        // classes and a class is already selected.
        if (DataContext is ClassesViewModel viewModel && viewModel.CanManageClasses && viewModel.SelectedClass is not null)
        {
            viewModel.EditCommand.Execute(null);
        }
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row)
        {
            return;
        }

        if (DataContext is ClassesViewModel viewModel)
        {
            row.IsSelected = true;
            // A row item that is not a SchoolClass sets SelectedClass to null even though the row
            // itself is marked selected.
            viewModel.SelectedClass = row.Item as SchoolClass;
        }
    }

    private void PageBackground_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that start inside a row are left alone here. Every other right-click on the
        // background clears the selection.
        if (IsInsideRow(e.OriginalSource as DependencyObject))
        {
            return;
        }

        if (DataContext is ClassesViewModel viewModel)
        {
            viewModel.SelectedClass = null;
        }
    }

    /// <summary>
    /// Climbs the visual parents from the clicked element and returns true at the first
    /// DataGridRow. It returns false when it reaches the root or when the source is null, for
    /// example when the original source was not a DependencyObject.
    /// </summary>
    private static bool IsInsideRow(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is DataGridRow)
            {
                return true;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }
}
