/*
 * Holds the app's current language, starting as Arabic, and switches it at runtime. Apply sets the
 * culture on the process defaults and the current thread, swaps the merged strings dictionary,
 * updates flow direction and XML language on every open window, and then raises LanguageChanged.
 * Get reads a string resource by key and falls back to the key itself. Every language used must
 * have entries in both ResourcePaths and LanguageInfo, or the dictionary indexers throw
 * KeyNotFoundException.
 */
using System.Windows;
using System.Windows.Markup;
using Madrasati.Domain.Enums;

namespace Madrasati.WPF.Helpers;

public static class LocalizationManager
{
    public static AppLanguage Current { get; private set; } = AppLanguage.Arabic;

    public static event Action? LanguageChanged;

    public static FlowDirection CurrentFlowDirection =>
        LanguageInfo[Current].Direction;

    public static XmlLanguage CurrentXmlLanguage => XmlLanguage.GetLanguage(
        LanguageInfo[Current].Culture);

    /// <summary>
    /// The two-letter code that the licence server's account calls take: "ar", "fr" or "en".
    /// </summary>
    public static string CurrentLanguageCode => LanguageInfo[Current].Culture[..2];

    private static readonly Dictionary<AppLanguage, string> ResourcePaths = new()
    {
        [AppLanguage.Arabic] = "pack://application:,,,/Localization/Strings.ar.xaml",
        [AppLanguage.French] = "pack://application:,,,/Localization/Strings.fr.xaml",
        [AppLanguage.English] = "pack://application:,,,/Localization/Strings.en.xaml"
    };

    private static readonly Dictionary<AppLanguage, (string Culture, FlowDirection Direction)>
        LanguageInfo = new()
        {
            [AppLanguage.Arabic] = ("ar-DZ", FlowDirection.RightToLeft),
            [AppLanguage.French] = ("fr-FR", FlowDirection.LeftToRight),
            [AppLanguage.English] = ("en-US", FlowDirection.LeftToRight)
        };

    public static void Apply(AppLanguage language)
    {
        Current = language;
        var (culture, _) = LanguageInfo[language];
        var cultureInfo = new System.Globalization.CultureInfo(culture);
        System.Globalization.CultureInfo.CurrentCulture = cultureInfo;
        System.Globalization.CultureInfo.CurrentUICulture = cultureInfo;
        System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
        System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;

        var dictionaries = Application.Current.Resources.MergedDictionaries;
        // The old strings dictionary is found by its source path, and only the first match is
        // removed. This keeps one strings dictionary merged, with the new one added at the end.
        var current = dictionaries.FirstOrDefault(d =>
            d.Source?.OriginalString.Contains("/Localization/Strings.") == true);
        if (current is not null)
        {
            dictionaries.Remove(current);
        }

        dictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(ResourcePaths[language])
        });

        // Only windows open now are updated; windows opened later need their own ApplyToWindow
        // call.
        foreach (Window window in Application.Current.Windows)
        {
            ApplyToWindow(window);
        }

        // Raised last, so subscribers read the new resources, culture and window settings.
        LanguageChanged?.Invoke();
    }

    public static void ApplyToWindow(Window window)
    {
        window.FlowDirection = CurrentFlowDirection;
        window.Language = CurrentXmlLanguage;
    }

    /// <summary>
    /// Returns the key when it is missing or its value is null, and calls ToString on non-string
    /// resources; for example, Get("About_Active") with no entry returns "About_Active".
    /// </summary>
    public static string Get(string key)
    {
        return Application.Current.Resources.Contains(key)
            ? Application.Current.Resources[key]?.ToString() ?? key
            : key;
    }
}
