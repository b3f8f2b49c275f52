/*
 * Saves a device session as JSON encrypted with Windows DPAPI for the current user, and reads it
 * back. Loading returns null off Windows or when no file exists. It deletes the file when reading,
 * decrypting or parsing fails, so a damaged file is dropped rather than retried. Saving encrypts,
 * writes a uniquely named temporary file, then moves it over the state path, so a half-written
 * file never lands there. Plaintext buffers are zeroed once used.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Wellalia.Licensing;

namespace Madrasati.Services.Licensing;

/// <summary>
/// Windows DPAPI session store.
/// </summary>
internal sealed class MadrasatiDeviceSessionStore : IWellaliaDeviceSessionStore
{
    /// <summary>
    /// The same entropy must be passed to Protect and Unprotect; changing this string makes
    /// existing files undecryptable, and LoadAsync would then delete them.
    /// </summary>
    private static readonly byte[] OptionalEntropy = SHA256.HashData(
        Encoding.UTF8.GetBytes("Wellalia.Madrasati.DeviceSession.v1"));

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private string _statePath;

    public MadrasatiDeviceSessionStore(string statePath)
    {
        _statePath = statePath;
    }

    public async Task<WellaliaDeviceSession?> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        if (!File.Exists(_statePath))
        {
            return null;
        }

        try
        {
            byte[] encrypted = await File.ReadAllBytesAsync(
                _statePath,
                cancellationToken);
            byte[] plain = ProtectedData.Unprotect(
                encrypted,
                OptionalEntropy,
                DataProtectionScope.CurrentUser);
            try
            {
                return JsonSerializer.Deserialize<WellaliaDeviceSession>(
                    plain,
                    JsonOptions);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or
            UnauthorizedAccessException or JsonException)
        {
            // A file protected for another user or with other entropy fails decryption here and is
            // removed; if cancellation was requested, ClearAsync throws instead.
            await ClearAsync(cancellationToken);
            return null;
        }
    }

    public async Task SaveAsync(
        WellaliaDeviceSession session,
        CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Madrasati device sessions require Windows data protection.");
        }

        // GetFullPath lets a bare file name still resolve to a directory to create.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(_statePath));
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        byte[] json = JsonSerializer.SerializeToUtf8Bytes(
            session,
            JsonOptions);
        byte[] protectedBytes;
        try
        {
            protectedBytes = ProtectedData.Protect(
                json,
                OptionalEntropy,
                DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }

        // The "N" format gives 32 hex digits with no dashes, so overlapping saves get separate
        // temporary files.
        string tmp = $"{_statePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllBytesAsync(
                tmp,
                protectedBytes,
                cancellationToken);
            File.Move(
                tmp,
                _statePath,
                overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            // After a successful move the temporary file is gone, so this only cleans up after a
            // failed write or move.
            TryDelete(tmp);
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        TryDelete(_statePath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only I/O and access errors are ignored; any other exception still propagates.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
