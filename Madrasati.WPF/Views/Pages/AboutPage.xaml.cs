/*
 * Code-behind whose constructor only loads the about page's markup.
 */
using System.Windows.Controls;

namespace Madrasati.WPF.Views.Pages;

public partial class AboutPage : UserControl
{
    public AboutPage() => InitializeComponent();
}
