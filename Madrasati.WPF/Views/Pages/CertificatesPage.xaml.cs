/*
 * Code-behind for the certificates page, which only loads its XAML and adds no behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using Madrasati.Services;

namespace Madrasati.WPF.Views.Pages
{
    public partial class CertificatesPage : UserControl
    {
        public CertificatesPage()
        {
            InitializeComponent();
        }
    }
}
