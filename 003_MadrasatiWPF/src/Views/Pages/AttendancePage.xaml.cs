using System.Windows.Controls;

namespace Madrasati.WPF.Views.Pages;

public partial class AttendancePage : UserControl
{
    public AttendancePage()
    {
        // Only builds the XAML-declared content; this page has no code-behind logic.
        InitializeComponent();
    }
}
