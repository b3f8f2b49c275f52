/*
 * Shows an attendance report preview, binding the given view model before its XAML loads.
 */
using System.Windows;
using Madrasati.WPF.ViewModels.Pages;

namespace Madrasati.WPF.Views;

public partial class AttendanceReportPreviewWindow : Window
{
    public AttendanceReportPreviewWindow(AttendanceReportPreviewViewModel vm)
    {
        DataContext = vm;
        InitializeComponent();
    }
}
