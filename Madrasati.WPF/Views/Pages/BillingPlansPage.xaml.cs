/*
 * Code-behind for the billing plans page. It hands the view model a confirmation dialog callback
 * and makes a right-click select the fee plan under the cursor. Flow direction is read from the
 * localization manager once, at construction.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Madrasati.WPF.Helpers;
using Madrasati.WPF.ViewModels.Pages;

namespace Madrasati.WPF.Views.Pages;

public partial class BillingPlansPage : UserControl
{
    public BillingPlansPage()
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.CurrentFlowDirection;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is BillingPlansViewModel vm)
        {
            // This is set each time the data context becomes a BillingPlansViewModel, so any
            // earlier view model keeps the callback it was given.
            vm.ConfirmDialogHost = ConfirmActionAsync;
        }
    }

    private Task<bool> ConfirmActionAsync(string message)
    {
        // The dialog title is picked by comparing the message with localized prompts. A message
        // that matches neither the delete nor the activate prompt gets the deactivate title.
        var title = message == LocalizationManager.Get("Finance_ConfirmDeleteFeePlan")
            ? LocalizationManager.Get("Finance_DeleteFeePlan")
            : message == LocalizationManager.Get("Finance_ConfirmActivateFeePlan")
                ? LocalizationManager.Get("Finance_ActivateFeePlan")
                : LocalizationManager.Get("Finance_DeactivateFeePlan");

        return ProfessionalMessageDialog.ConfirmAsync(
            System.Windows.Window.GetWindow(this),
            LocalizationManager.Get("Finance_FeesAndBilling"),
            message,
            title);
    }

    private void FeePlanList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox list || e.OriginalSource is not System.Windows.DependencyObject source)
        {
            return;
        }

        // ContainerFromElement walks up from the clicked element to its ListBoxItem. Selecting and
        // focusing that item lets a right-click act on that plan. Clicks on empty list space find
        // no item and leave the selection as it was.
        if (ItemsControl.ContainerFromElement(list, source) is ListBoxItem item)
        {
            item.IsSelected = true;
            item.Focus();
        }
    }
}
