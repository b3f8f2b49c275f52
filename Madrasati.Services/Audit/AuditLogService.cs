/*
 * Reads audit records back out of the app's rolling text logs under the local application data
 * folder. GetEntriesAsync picks the newest log files and reads each one through a shared stream.
 * It keeps only lines carrying the "AUDIT " marker and parses each into an entry. It then filters
 * by day range and by user or action substring, and returns the newest matches up to the requested
 * count. Parse takes the action name right after the marker, the User= and Role= tokens from the
 * rest, and the first timestamp-shaped text anywhere in the line.
 */
using System.Text.RegularExpressions;

namespace Madrasati.Services.Audit;

public sealed partial class AuditLogService : IAuditLogService
{
    private readonly string _logDirectory;

    public AuditLogService()
    {
        _logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Madrasati",
            "logs");
    }

    public async Task<IReadOnlyList<AuditLogEntry>> GetEntriesAsync(
        string? user,
        string? action,
        DateTime? from,
        DateTime? to,
        int take = 500)
    {
        // With no log folder yet, the result is an empty list rather than an exception.
        if (!Directory.Exists(_logDirectory))
            return Array.Empty<AuditLogEntry>();

        // The 30 most recently written log files.
        var files = Directory.GetFiles(_logDirectory, "app-*.log")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Take(30)
            .ToList();

        var entries = new List<AuditLogEntry>();
        foreach (var file in files)
        {
            foreach (var line in await ReadLinesSharedAsync(file))
            {
                if (!line.Contains("AUDIT ", StringComparison.Ordinal))
                    continue;

                var parsed = Parse(line);
                if (parsed is null)
                    continue;

                // Only calendar days are compared, so both bounds are inclusive whole days; a "to"
                // of 09:00 still keeps lines logged at 23:00 that day. Lines whose timestamp
                // failed to parse carry DateTime.MinValue, so any "from" bound drops them.
                if (from.HasValue && parsed.Timestamp.Date < from.Value.Date) continue;
                if (to.HasValue && parsed.Timestamp.Date > to.Value.Date) continue;

                // A blank filter is ignored; otherwise the trimmed text must appear anywhere in
                // the value, ignoring case, so "adm" matches "Admin".
                if (!string.IsNullOrWhiteSpace(user) &&
                    !parsed.User.Contains(user.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!string.IsNullOrWhiteSpace(action) &&
                    !parsed.Action.Contains(action.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;

                entries.Add(parsed);
            }
        }

        // Sorting runs after all files are merged, so "take" limits the combined result rather
        // than each file.
        return entries
            .OrderByDescending(e => e.Timestamp)
            .Take(take)
            .ToList();
    }

    /// <summary>
    /// Reads a log file through a share-everything stream, so a file still held open
    /// by the logger can be read.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ReadLinesSharedAsync(string file)
    {
        try
        {
            await using var stream = new FileStream(
                file, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            var lines = new List<string>();
            while (await reader.ReadLineAsync() is { } line)
                lines.Add(line);
            return lines;
        }
        catch (IOException)
        {
            // A locked, vanished or forbidden file yields no lines, so one bad file does not fail
            // the whole query.
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static AuditLogEntry? Parse(string line)
    {
        // Line shape: "<timestamp> ... AUDIT <name> User=... Role=... <details>"
        var marker = line.IndexOf("AUDIT ", StringComparison.Ordinal);
        if (marker < 0)
            return null;

        var timestamp = ParseTimestamp(line);
        // For "... AUDIT Login User=teacher1 Role=Admin ok", rest is "Login User=teacher1
        // Role=Admin ok", action is "Login" and details is "User=teacher1 Role=Admin ok".
        var rest = line[(marker + "AUDIT ".Length)..].Trim();
        var space = rest.IndexOf(' ');
        var action = space < 0 ? rest : rest[..space];
        var details = space < 0 ? string.Empty : rest[(space + 1)..].Trim();

        // Missing keys become "-", so the user and action filters always have a non-null string to
        // search.
        var user = MatchValue(details, "User") ?? "-";
        var role = MatchValue(details, "Role") ?? "-";

        return new AuditLogEntry(timestamp, action, user, role, details, line);
    }

    private static DateTime ParseTimestamp(string line)
    {
        var match = TimestampRegex().Match(line);
        // TryParse uses the current culture; a matched but unparsable stamp still falls back to
        // MinValue.
        return match.Success && DateTime.TryParse(match.Value, out var parsed)
            ? parsed
            : DateTime.MinValue;
    }

    private static string? MatchValue(string details, string key)
    {
        // The \b stops "SubUser=x" from matching key "User"; the value runs to the next
        // whitespace, and the first occurrence wins.
        var match = Regex.Match(details, $@"\b{Regex.Escape(key)}=(?<value>\S+)");
        return match.Success ? match.Groups["value"].Value : null;
    }

    /// <summary>
    /// Matches "yyyy-MM-dd HH:mm:ss" with either a space or "T" separator and optional fractional
    /// seconds.
    /// </summary>
    [GeneratedRegex(@"\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(?:\.\d+)?")]
    private static partial Regex TimestampRegex();
}
