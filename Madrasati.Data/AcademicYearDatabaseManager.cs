/*
 * Maps academic-year labels to database files under a per-user local application data folder, and
 * records the active year in a small text file there. The legacy label resolves to a database file
 * directly in that folder. Any other label is normalized (for example "2024" becomes "2024-2025")
 * and turned into a folder-name token. It then resolves to a file of the same name inside a Years
 * subfolder, with an older flat file name checked as a fallback. GetAvailableYears gathers all
 * three layouts and removes duplicate labels. Several path getters create folders as a side
 * effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Madrasati.Data;

public static class AcademicYearDatabaseManager
{
    /// <summary>
    /// Label for the database stored directly in the app folder. It is compared case-insensitively
    /// and is also returned when no active year has been recorded.
    /// </summary>
    public const string LegacyYearLabel = "Current";

    private const string ActiveYearFileName = "active-year.txt";
    private const string LegacyDatabaseName = "madrasati.db";
    private const string YearsFolderName = "Years";

    public static string GetAppDataFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Madrasati");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string GetActiveDatabasePath(string appDataFolder)
    {
        var label = GetActiveYearLabel(appDataFolder);
        // A missing active-year file or a blank one yields the legacy label, so the app opens the
        // top-level database.
        if (string.IsNullOrWhiteSpace(label) || IsLegacyLabel(label))
            return Path.Combine(appDataFolder, LegacyDatabaseName);

        // This prefers the Years-folder database and then the older flat file. If neither exists,
        // it falls back to the Years-folder path so a new database can be created there.
        var dbPath = GetExistingDatabasePath(appDataFolder, label);
        return dbPath ?? GetDatabasePath(appDataFolder, label);
    }

    public static string GetActiveYearLabel(string appDataFolder)
    {
        var path = Path.Combine(appDataFolder, ActiveYearFileName);
        if (!File.Exists(path))
            return LegacyYearLabel;

        // The stored text is only trimmed here; it was already normalized when written.
        var label = File.ReadAllText(path).Trim();
        return string.IsNullOrWhiteSpace(label) ? LegacyYearLabel : label;
    }

    public static void SetActiveYearLabel(string appDataFolder, string label)
    {
        Directory.CreateDirectory(appDataFolder);
        // The label is normalized before it is saved, so "2024" is stored as "2024-2025" and a
        // blank label becomes the current default year.
        File.WriteAllText(Path.Combine(appDataFolder, ActiveYearFileName), NormalizeLabel(label));
    }

    public static string GetDatabasePath(string appDataFolder, string label)
    {
        var normalized = NormalizeLabel(label);
        return IsLegacyLabel(normalized)
            ? Path.Combine(appDataFolder, LegacyDatabaseName)
            : Path.Combine(GetYearFolder(appDataFolder, normalized), LegacyDatabaseName);
    }

    public static string? GetExistingDatabasePath(string appDataFolder, string label)
    {
        var normalized = NormalizeLabel(label);
        var yearPath = GetDatabasePath(appDataFolder, normalized);
        if (File.Exists(yearPath))
            return yearPath;

        // Older flat naming, for example "2024-2025" gives madrasati_2024_2025.db.
        var oldPath = Path.Combine(appDataFolder, $"madrasati_{ToFileToken(normalized)}.db");
        return File.Exists(oldPath) ? oldPath : null;
    }

    public static string GetYearFolder(string appDataFolder, string label)
    {
        // For example "2024-2025" gives Years/2024_2025. The folder is created even when the
        // caller only needs a path.
        var folder = Path.Combine(appDataFolder, YearsFolderName, ToFileToken(NormalizeLabel(label)));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static IReadOnlyList<AcademicYearDatabaseInfo> GetAvailableYears(string appDataFolder)
    {
        var years = new List<AcademicYearDatabaseInfo>();

        var legacyPath = Path.Combine(appDataFolder, LegacyDatabaseName);
        if (File.Exists(legacyPath))
            years.Add(new AcademicYearDatabaseInfo(LegacyYearLabel, legacyPath, new FileInfo(legacyPath).Length, true));

        var yearsFolder = Path.Combine(appDataFolder, YearsFolderName);
        if (Directory.Exists(yearsFolder))
        {
            years.AddRange(Directory.GetDirectories(yearsFolder)
                .Select(folder =>
                {
                    // The label is rebuilt from the folder name by turning underscores into
                    // hyphens, so "2024_2025" reads back as "2024-2025". Labels that had other
                    // separators do not come back exactly as entered.
                    var label = Path.GetFileName(folder).Replace('_', '-');
                    var dbPath = Path.Combine(folder, LegacyDatabaseName);
                    return File.Exists(dbPath)
                        ? new AcademicYearDatabaseInfo(label, dbPath, new FileInfo(dbPath).Length, false)
                        : null;
                })
                .Where(year => year != null)
                .Select(year => year!));
        }

        // Only the flat files are sorted, newest label first. Years folders keep the order in
        // which the file system returns them.
        years.AddRange(Directory.GetFiles(appDataFolder, "madrasati_*.db")
            .Select(path =>
            {
                var label = Path.GetFileNameWithoutExtension(path)["madrasati_".Length..].Replace('_', '-');
                return new AcademicYearDatabaseInfo(label, path, new FileInfo(path).Length, false);
            })
            .OrderByDescending(year => year.Label));

        // Only the first entry with a given label is kept: the legacy database, then Years
        // folders, then flat files. A Years-folder database therefore wins over a flat file with
        // the same label.
        return years
            .GroupBy(year => year.Label, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    public static string GetDefaultAcademicYearLabel(DateTime? date = null)
    {
        // The calendar year of the date is the start year regardless of month, so any date in 2024
        // gives "2024-2025".
        var today = date ?? DateTime.Today;
        var start = today.Year;
        return GetAcademicYearLabel(start);
    }

    public static string GetAcademicYearLabel(int startYear) => $"{startYear}-{startYear + 1}";

    public static string NormalizeLabel(string? label)
    {
        var value = (label ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
            return GetDefaultAcademicYearLabel();

        // A bare four-digit year becomes a span to the next year.
        if (Regex.IsMatch(value, @"^\d{4}$") && int.TryParse(value, out var single))
            return $"{single}-{single + 1}";

        // Matches a start year, any non-digit separator, and a two- or four-digit end year.
        var match = Regex.Match(value, @"^(?<start>\d{4})\D+(?<end>\d{2}|\d{4})$");
        if (match.Success && int.TryParse(match.Groups["start"].Value, out var firstYear))
        {
            var endText = match.Groups["end"].Value;
            var endYear = endText.Length == 2
                ? (firstYear / 100 * 100) + int.Parse(endText)
                : int.Parse(endText);
            if (endYear < firstYear)
                endYear += 100;

            return $"{firstYear}-{endYear}";
        }

        // Any other text, including the legacy label, is returned trimmed but otherwise unchanged.
        return value;
    }

    public static bool IsLegacyLabel(string label)
        => string.Equals(label, LegacyYearLabel, StringComparison.OrdinalIgnoreCase);

    private static string ToFileToken(string label)
    {
        // Each run of characters that are not letters or digits becomes one underscore, and edge
        // underscores are stripped. If nothing remains, the token of the default year is used
        // instead.
        var token = Regex.Replace(label.Trim(), @"[^\p{L}\p{Nd}]+", "_").Trim('_');
        return string.IsNullOrWhiteSpace(token) ? ToFileToken(GetDefaultAcademicYearLabel()) : token;
    }
}
