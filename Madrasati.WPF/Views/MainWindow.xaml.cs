using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Madrasati.Services.Security;
using Madrasati.WPF.ViewModels.Pages;
using Madrasati.WPF.Views.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.WPF.Views;

public partial class MainWindow : Window
{
    private readonly IServiceProvider _services;
    private readonly DashboardViewModel _dashboard;

    /// <summary>
    /// Each page has the index that the dashboard's tiles name, and is listed only when the
    /// signed-in user's role may open it, by the rules the dashboard states.
    /// </summary>
    public MainWindow(IServiceProvider services)
    {
        _services = services;
        InitializeComponent();
        UserText.Text = services.GetRequiredService<ICurrentUserContext>().User?.DisplayName;
        _dashboard = services.GetRequiredService<DashboardViewModel>();

        AddPage(0, "Nav_Dashboard", true, () =>
        {
            _dashboard.RefreshCommand.Execute(null);
            return new DashboardPage { DataContext = _dashboard };
        });
        AddPage(1, "Nav_Students", true, () => new StudentProfilePage { DataContext = Resolve<StudentProfileViewModel>() });
        AddPage(4, "Nav_Classes", _dashboard.CanAccessClasses, () => new ClassesPage { DataContext = Resolve<ClassesViewModel>() });
        AddPage(5, "Nav_Attendance", _dashboard.CanAccessAttendance, () => new AttendancePage { DataContext = Resolve<AttendanceViewModel>() });
        AddPage(6, "Nav_Hifz", _dashboard.CanAccessMemorization, () => new HifzSessionsPage { DataContext = Resolve<HifzSessionsViewModel>() });
        AddPage(8, "Nav_Certificates", _dashboard.CanAccessCertificates, () => new CertificatesPage { DataContext = Resolve<CertificatesViewModel>() });
        AddPage(9, "Nav_Finance", _dashboard.CanViewExpectedPayments, () => new BillingPlansPage { DataContext = Resolve<BillingPlansViewModel>() });
        AddPage(11, "Nav_AuditLog", _dashboard.CanViewAdminHealth, () => new AuditLogPage { DataContext = Resolve<AuditLogViewModel>() });
        AddPage(12, "Nav_SchoolInfo", _dashboard.CanViewAdminHealth, () => new SchoolInfoPage { DataContext = Resolve<SchoolInfoViewModel>() });
        AddPage(13, "Nav_Settings", _dashboard.CanAccessSettings, () => new SettingsPage { DataContext = Resolve<SettingsViewModel>() });
        AddPage(14, "Nav_License", _dashboard.CanViewAdminHealth, () => new LicenseManagementPage { DataContext = Resolve<LicenseManagementViewModel>() });
        AddPage(15, "Nav_Support", true, () => new ContactSupportPage { DataContext = Resolve<ContactSupportViewModel>() });
        AddPage(16, "Nav_About", true, () => new AboutPage { DataContext = Resolve<LicenseManagementViewModel>() });
        Navigate(0);
    }

    /// <summary>
    /// Shows the page with this index, anew when it is already shown; an index the user may not
    /// open is ignored.
    /// </summary>
    public void Navigate(int pageIndex)
    {
        var item = NavigationList.Items.OfType<ListBoxItem>()
            .FirstOrDefault(candidate => ((NavigationPage)candidate.Tag).Index == pageIndex);
        if (item is null)
            return;

        if (ReferenceEquals(NavigationList.SelectedItem, item))
            PageHost.Content = ((NavigationPage)item.Tag).Create();
        else
            NavigationList.SelectedItem = item;
    }

    private T Resolve<T>() where T : notnull => _services.GetRequiredService<T>();

    private void AddPage(int index, string titleKey, bool visible, Func<FrameworkElement> createPage)
    {
        if (!visible)
            return;

        var item = new ListBoxItem { Tag = new NavigationPage(index, createPage), Padding = new Thickness(8, 6, 8, 6) };
        // A resource reference, so the title follows a language change.
        item.SetResourceReference(ContentControl.ContentProperty, titleKey);
        NavigationList.Items.Add(item);
    }

    /// <summary>
    /// A page and its view model are made anew each time they are shown, so they load fresh data.
    /// </summary>
    private void NavigationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NavigationList.SelectedItem is ListBoxItem { Tag: NavigationPage page })
            PageHost.Content = page.Create();
    }

    private void GoToPage_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Parameter is int pageIndex)
            Navigate(pageIndex);
    }

    private sealed record NavigationPage(int Index, Func<FrameworkElement> Create);
}
