/*
 * Draws a square logo into a QuestPDF container, using an image file when one is found and an
 * inline vector drawing otherwise. The file is sought in the settings' path, then beside the
 * application binaries, then under the current working directory.
 */
using Madrasati.Domain.Entities;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace Madrasati.Services.Documents;

internal static class DocumentLogo
{
    private const string DefaultLogoRelativePath = "Assets/AppIcon.png";

    /// <summary>
    /// The size sets both width and height, and FitArea scales the image to fit within that square.
    /// </summary>
    public static void Compose(IContainer container, AppSettings settings, int size)
    {
        var logoPath = ResolveLogoPath(settings);
        if (!string.IsNullOrWhiteSpace(logoPath))
        {
            container.Width(size).Height(size).Image(logoPath).FitArea();
            return;
        }

        ComposeFallback(container, size);
    }

    /// <summary>
    /// Returns null when none of the three candidates exists, which sends Compose to the fallback
    /// drawing.
    /// </summary>
    private static string? ResolveLogoPath(AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.LogoPath) && File.Exists(settings.LogoPath))
        {
            return settings.LogoPath.Trim();
        }

        var appPath = Path.Combine(AppContext.BaseDirectory, DefaultLogoRelativePath);
        if (File.Exists(appPath))
        {
            return appPath;
        }

        // This is checked only when the file is not found under the application's base directory.
        var workspacePath = Path.Combine(Environment.CurrentDirectory, DefaultLogoRelativePath);
        return File.Exists(workspacePath) ? workspacePath : null;
    }

    private static void ComposeFallback(IContainer container, int size)
    {
        // The fixed 54-unit viewBox lets the drawing scale to whatever size is requested.
        container
            .Width(size)
            .Height(size)
            .Svg($"""
<svg width="{size}" height="{size}" viewBox="0 0 54 54" xmlns="http://www.w3.org/2000/svg">
  <rect width="54" height="54" rx="11" fill="#0F4C5C"/>
  <path d="M14 38h26" stroke="white" stroke-width="2.4" stroke-linecap="round"/>
  <path d="M17 38V25.5L27 18l10 7.5V38" fill="none" stroke="white" stroke-width="2.4" stroke-linejoin="round"/>
  <path d="M22 38V28.5h10V38" fill="none" stroke="white" stroke-width="2.4" stroke-linejoin="round"/>
  <path d="M27 18c0-4.2 2.9-7.2 6.4-7.2-1.1 1.1-1.7 2.5-1.7 4.1 0 1.7.7 3.3 1.9 4.4-2.6.4-4.9-.1-6.6-1.3Z" fill="white"/>
</svg>
""");
    }
}
