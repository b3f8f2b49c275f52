using System.Windows;
using System.Windows.Controls;
using Madrasati.Services;

namespace Madrasati.WPF.PortalV2
{
    public partial class PortalV2CertificatesPage : UserControl
    {
        /// <summary>
        /// Certificates page view; its constructor only loads the XAML.
        /// </summary>
        public PortalV2CertificatesPage()
        {
            InitializeComponent();
        }
    }
}
