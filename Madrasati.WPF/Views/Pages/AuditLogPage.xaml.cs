/*
 * A load handler runs the view model's load command if it can execute, and wheel input over the
 * entry list scrolls the outer viewer instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Madrasati.WPF.ViewModels.Pages;

namespace Madrasati.WPF.Views.Pages;

public partial class AuditLogPage : UserControl
{
    public AuditLogPage()
    {
        InitializeComponent();
    }

    private void AuditLogPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is AuditLogViewModel vm && vm.LoadCommand.CanExecute(null))
            vm.LoadCommand.Execute(null);
    }

    // Scroll the outer ScrollViewer when the wheel is used over the list itself.
    private void AuditEntryList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        double newOffset = AuditEntriesScrollViewer.VerticalOffset - e.Delta;
        // Keeps the offset in range; for example, offset 50 with Delta 120 gives -70, which is
        // clamped to 0.
        double clamped = Math.Clamp(newOffset, 0, AuditEntriesScrollViewer.ScrollableHeight);
        AuditEntriesScrollViewer.ScrollToVerticalOffset(clamped);
        // Marking the event handled stops the list from scrolling itself.
        e.Handled = true;
    }
}
