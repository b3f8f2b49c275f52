/*
 * Tracks a local cooldown between admin recovery attempts and keeps it as JSON in the local
 * application data folder, so it survives restarts. Each recorded attempt raises a counter and
 * stamps the time, and the wait grows along a fixed ladder. A cooldown reported by the server can
 * also be stored, and the status reports whichever block ends later. Every public path takes one
 * semaphore before touching the file, so the *Unsafe helpers must only run while it is held.
 * ResetAsync writes a fresh state that clears both blocks.
 */
using System.Text.Json;

namespace Madrasati.Services.Auth;

public sealed class AdminRecoveryCooldownService : IAdminRecoveryCooldownService
{
    private const string FileName = "admin-recovery-cooldown.json";
    /// <summary>
    /// Indexed by attempt count minus one, clamped: the first attempt waits 60 s, the second 3 min,
    /// and the third and every later one 10 min.
    /// </summary>
    private static readonly TimeSpan[] Ladder =
    {
        TimeSpan.FromSeconds(60),
        TimeSpan.FromMinutes(3),
        TimeSpan.FromMinutes(10),
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// A single-slot gate, so read-modify-write sequences in this instance never interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<AdminRecoveryCooldownStatus> GetStatusAsync()
    {
        var state = await ReadAsync();
        return ToStatus(state, DateTime.UtcNow);
    }

    public async Task<AdminRecoveryCooldownStatus> RecordAttemptAsync()
    {
        // The gate is held across read, increment and write, so two concurrent attempts cannot
        // both read n and both write n+1.
        await _gate.WaitAsync();
        try
        {
            var state = await ReadUnsafeAsync();
            state.AttemptCount++;
            state.LastAttemptOnUtc = DateTime.UtcNow;
            await WriteUnsafeAsync(state);
            return ToStatus(state, DateTime.UtcNow);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AdminRecoveryCooldownStatus> ApplyServerCooldownAsync(int secondsRemaining)
    {
        // Zero or negative means no server block, so the file is left untouched and only the
        // current status is returned.
        if (secondsRemaining <= 0)
            return await GetStatusAsync();

        await _gate.WaitAsync();
        try
        {
            var state = await ReadUnsafeAsync();
            var until = DateTime.UtcNow.AddSeconds(secondsRemaining);
            // The later deadline is kept, so a shorter server value never shortens an existing
            // block.
            if (!state.ServerBlockedUntilUtc.HasValue || until > state.ServerBlockedUntilUtc.Value)
                state.ServerBlockedUntilUtc = until;
            await WriteUnsafeAsync(state);
            return ToStatus(state, DateTime.UtcNow);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ResetAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await WriteUnsafeAsync(new CooldownState());
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<CooldownState> ReadAsync()
    {
        await _gate.WaitAsync();
        try
        {
            return await ReadUnsafeAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<CooldownState> ReadUnsafeAsync()
    {
        var path = ResolveStatePath();
        // A missing, corrupt or unreadable file all fall back to an empty state, which means no
        // cooldown at all.
        if (!File.Exists(path))
            return new CooldownState();

        try
        {
            var json = await File.ReadAllTextAsync(path);
            var state = JsonSerializer.Deserialize<CooldownState>(json, JsonOptions);
            return state ?? new CooldownState();
        }
        catch (JsonException)
        {
            return new CooldownState();
        }
        catch (IOException)
        {
            return new CooldownState();
        }
    }

    private static async Task WriteUnsafeAsync(CooldownState state)
    {
        var path = ResolveStatePath();
        var directory = Path.GetDirectoryName(path);
        // The folder is created on first write.
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var json = JsonSerializer.Serialize(state, JsonOptions);
        await File.WriteAllTextAsync(path, json);
    }

    private static AdminRecoveryCooldownStatus ToStatus(CooldownState state, DateTime nowUtc)
    {
        DateTime? blockedUntil = null;

        // Example: with 2 attempts and the last at time T, the local block ends at T + 3 min.
        if (state.AttemptCount > 0 && state.LastAttemptOnUtc.HasValue)
        {
            var index = Math.Clamp(state.AttemptCount - 1, 0, Ladder.Length - 1);
            blockedUntil = state.LastAttemptOnUtc.Value + Ladder[index];
        }

        if (state.ServerBlockedUntilUtc.HasValue)
        {
            var serverUntil = state.ServerBlockedUntilUtc.Value;
            // The later of the local and server deadlines wins.
            if (!blockedUntil.HasValue || serverUntil > blockedUntil.Value)
                blockedUntil = serverUntil;
        }

        if (!blockedUntil.HasValue)
            return new AdminRecoveryCooldownStatus(true, 0, state.AttemptCount);

        // Rounded up, so 12.2 s left reports 13 and a caller never sees 0 while still blocked.
        var remaining = blockedUntil.Value - nowUtc;
        if (remaining <= TimeSpan.Zero)
            return new AdminRecoveryCooldownStatus(true, 0, state.AttemptCount);

        return new AdminRecoveryCooldownStatus(false, (int)Math.Ceiling(remaining.TotalSeconds), state.AttemptCount);
    }

    private static string ResolveStatePath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "Madrasati", FileName);
    }

    /// <summary>
    /// Serialized with camelCase names such as "attemptCount"; null dates mean no block of that
    /// kind.
    /// </summary>
    private sealed class CooldownState
    {
        public int AttemptCount { get; set; }
        public DateTime? LastAttemptOnUtc { get; set; }
        public DateTime? ServerBlockedUntilUtc { get; set; }
    }
}
