// Stand-in for MaterialDesignThemes (the registry does not serve the package): only the icon
// kinds that Madrasati.WPF names.
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    AccountMultipleOutline,
    AccountTieOutline,
    BookAccountOutline,
    BookOpenPageVariant,
    CalendarCheckOutline,
    CashMultiple,
    CashRegister,
    CertificateOutline,
    ChartLine,
    CheckDecagram,
    ClipboardClockOutline,
    ContentSave,
    FlagOutline,
    FormatListBulleted,
    ShieldCheckOutline,
    WeatherSunny
}
