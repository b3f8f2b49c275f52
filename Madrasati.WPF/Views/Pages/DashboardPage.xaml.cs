/*
 * Code-behind for the dashboard. A timer runs the view model's expected-payments rotate command
 * every five seconds while the page is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Madrasati.WPF.Views.Pages;

public partial class DashboardPage : UserControl
{
    private readonly DispatcherTimer _paymentRotationTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };

    public DashboardPage()
    {
        InitializeComponent();
        _paymentRotationTimer.Tick += (_, _) =>
        {
            // On each tick the timer does nothing unless the data context is a DashboardViewModel
            // whose command can execute.
            if (DataContext is ViewModels.Pages.DashboardViewModel vm && vm.RotateExpectedPaymentsCommand.CanExecute(null))
            {
                vm.RotateExpectedPaymentsCommand.Execute(null);
            }
        };
        // Starting on Loaded and stopping on Unloaded ties the ticks to the page being in the
        // visual tree, and rotation resumes if the page loads again.
        Loaded += (_, _) => _paymentRotationTimer.Start();
        Unloaded += (_, _) => _paymentRotationTimer.Stop();
    }
}
