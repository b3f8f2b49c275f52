/*
 * Loads the page markup and, whenever an AttendanceViewModel becomes the data context, gives it a
 * callback that opens a report preview window.
 */
using System.Windows;
using System.Windows.Controls;
using Madrasati.WPF.ViewModels.Pages;

namespace Madrasati.WPF.Views.Pages;

public partial class AttendancePage : UserControl
{
    public AttendancePage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is AttendanceViewModel viewModel)
        {
            // Owner ties the preview to this page's window, and Show opens it without blocking.
            viewModel.ShowReportHost = report => new AttendanceReportPreviewWindow(report) { Owner = Window.GetWindow(this) }.Show();
        }
    }
}
