/*
 * Remembers the last username used to log in, stored as indented JSON in login-preferences.json
 * under the app data folder. Read and write errors are logged as warnings and swallowed, so a
 * missing or broken file gives null and a failed save leaves any older file in place.
 */
using System.IO;
using System.Text.Json;
using Serilog;

namespace Madrasati.WPF.Helpers;

public static class LoginPreferences
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the file holds
    /// "lastUsername" and "savedAtUtc".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(
        JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private static string PreferencePath => Path.Combine(
        AppDiagnostics.AppDataFolder,
        "login-preferences.json");

    public static async Task<string?> GetLastUsernameAsync()
    {
        try
        {
            if (!File.Exists(PreferencePath))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(PreferencePath);
            var preferences = JsonSerializer.Deserialize<LoginPreferenceState>(
                json,
                JsonOptions);
            // A blank or whitespace-only name, or a JSON document that is just null, gives null;
            // any other name comes back trimmed.
            return string.IsNullOrWhiteSpace(preferences?.LastUsername)
                ? null
                : preferences.LastUsername.Trim();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not read login preferences.");
            return null;
        }
    }

    public static async Task SaveLastUsernameAsync(string username)
    {
        // A blank name returns early, so an empty name never overwrites a saved one.
        if (string.IsNullOrWhiteSpace(username))
        {
            return;
        }

        try
        {
            // CreateDirectory does nothing if the folder already exists, so it is safe to call
            // before every write.
            Directory.CreateDirectory(AppDiagnostics.AppDataFolder);
            var json = JsonSerializer.Serialize(
                new LoginPreferenceState(username.Trim(), DateTime.UtcNow),
                JsonOptions);
            await File.WriteAllTextAsync(PreferencePath, json);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not save login preferences.");
        }
    }

    private sealed record LoginPreferenceState(
        string? LastUsername,
        DateTime SavedAtUtc);
}
