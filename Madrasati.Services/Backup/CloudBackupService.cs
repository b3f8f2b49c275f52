/*
 * Every public operation first runs GetAccessAsync, which validates the licence and fetches a
 * device-session token, then talks to the licence server through the client it returns; licence
 * refusals and server answers come back as result objects. Creating runs entitlement, packaging,
 * prepare, encryption, size check, upload, complete and pruning in that order, each step needing
 * the previous one's output. Restoring runs download request, download, size and hash check,
 * decryption, extraction and staging. Both work in a fresh folder under the app data folder that
 * is deleted when they finish, whatever the outcome.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Madrasati.Data;
using Madrasati.Services.Licensing;
using Serilog;
using Wellalia.Licensing;

namespace Madrasati.Services.Backup;

/// <summary>
/// Encrypted backups of every academic year, kept by the licence server for licences that hold
/// cloud backup. The archive is encrypted here with the key the server issues for it (AES-GCM in
/// chunks) and only the ciphertext travels. A restore is staged and applied at the next start by
/// PendingCloudRestoreApplier.
/// </summary>
public sealed class CloudBackupService : ICloudBackupService
{
    /// <summary>
    /// Plaintext bytes per encrypted chunk; with NonceSize and TagSize it fixes the file layout
    /// that DecryptAsync reads back, so changing any of the three leaves earlier cloud backups
    /// unreadable.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly TimeSpan AutomaticBackupInterval = TimeSpan.FromDays(1);
    private readonly ILicenseService _licenseService;
    private readonly CloudBackupPackage _package;

    public CloudBackupService(ILicenseService licenseService, CloudBackupPackage package)
    {
        _licenseService = licenseService;
        _package = package;
    }

    public async Task<CloudBackupEntitlement> GetEntitlementAsync(CancellationToken cancellationToken = default)
    {
        var access = await GetAccessAsync(false, cancellationToken);
        // A refusal from the licence check (IsResolved true) reports Disabled; a missing device
        // token (IsResolved false) reports Unavailable. Either way every permission is false and
        // quotas are zero.
        return access.Failure is { } failure
            ? new CloudBackupEntitlement(access.IsResolved, failure, access.IsResolved ? WellaliaCloudBackupEntitlementStatuses.Disabled : WellaliaCloudBackupEntitlementStatuses.Unavailable, false, false, false, null, 0, 0, 0)
            : await RequestEntitlementAsync(access, cancellationToken);
    }

    public async Task<CloudBackupListResult> ListAsync(CancellationToken cancellationToken = default)
    {
        var access = await GetAccessAsync(false, cancellationToken);
        return access.Failure is { } failure
            ? new CloudBackupListResult(false, failure, [])
            : await RequestListAsync(access, cancellationToken);
    }

    private async Task<CloudBackupEntitlement> RequestEntitlementAsync(CloudAccess access, CancellationToken cancellationToken)
    {
        // Each request carries the product and machine codes, the current UTC time and a fresh
        // nonce alongside the licence key.
        var response = await access.Client.GetCloudBackupEntitlementAsync(
            new WellaliaCloudBackupEntitlementRequest(ProductCode, access.LicenseKey, MachineCode, DateTime.UtcNow, Nonce()),
            access.Token,
            cancellationToken);
        return new CloudBackupEntitlement(
            response.IsResolved, response.Message, response.Status, response.IsEnabled, response.CanCreate, response.CanRestore,
            response.ExpiresOnUtc, response.StorageQuotaBytes, response.StorageUsedBytes, response.RetentionLimit);
    }

    private async Task<CloudBackupListResult> RequestListAsync(CloudAccess access, CancellationToken cancellationToken)
    {
        var response = await access.Client.ListCloudBackupsAsync(
            new WellaliaCloudBackupListRequest(ProductCode, access.LicenseKey, MachineCode, DateTime.UtcNow, Nonce()),
            access.Token,
            cancellationToken);
        // A null list from the server becomes empty; items are sorted newest first, which
        // PruneAsync relies on.
        return new CloudBackupListResult(
            response.IsAvailable,
            response.Message,
            (response.Backups ?? []).Select(ToItem).OrderByDescending(item => item.CreatedOnUtc).ToList());
    }

    /// <summary>
    /// Needs an active (not view-only) licence and the server's leave to create; the server's
    /// retention limit is kept afterwards.
    /// </summary>
    public async Task<CloudBackupOperationResult> CreateAsync(
        IProgress<CloudBackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // True: creating, unlike the other operations, is refused to a view-only licence.
        var access = await GetAccessAsync(true, cancellationToken);
        if (access.Failure is { } failure)
            return Failed(failure);

        // The entitlement is fetched here, not taken from the caller, so CanCreate is checked
        // against the server's current answer.
        var entitlement = await RequestEntitlementAsync(access, cancellationToken);
        if (!entitlement.IsResolved || !entitlement.IsEnabled)
            return Failed(entitlement.Message);
        if (!entitlement.CanCreate)
            return Failed("Cloud backup upload is not active for this license.");

        // Created before the try so the finally can always remove it; every exit below, failure or
        // success, goes through that cleanup.
        var workingRoot = CreateWorkingRoot();
        try
        {
            // Three-part version, for example 2.4.1, or 1.0.0 when the assembly has none; the same
            // string goes to the package and to the prepare request.
            var appVersion = typeof(CloudBackupService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
            // Packaging comes before prepare because the request lists the package's academic
            // years.
            var package = await _package.CreateAsync(workingRoot, appVersion, progress, cancellationToken);
            var prepared = await access.Client.PrepareCloudBackupAsync(
                new WellaliaCloudBackupPrepareRequest(ProductCode, access.LicenseKey, MachineCode, appVersion, DateTime.UtcNow, Nonce(), package.AcademicYears),
                access.Token,
                cancellationToken);
            if (!prepared.IsAccepted)
                return Failed(prepared.Message);

            var encryptedPath = Path.Combine(workingRoot, "madrasati-backup.enc");
            // The data key comes from prepare as base64; malformed text throws FormatException,
            // which the catch below turns into a failed result.
            await EncryptAsync(package.ArchivePath, encryptedPath, Convert.FromBase64String(prepared.DataKeyBase64), progress, cancellationToken);
            var encryptedSize = new FileInfo(encryptedPath).Length;
            // Compared on the ciphertext size; a MaxUploadBytes of zero or less means no limit is
            // checked.
            if (prepared.MaxUploadBytes > 0 && encryptedSize > prepared.MaxUploadBytes)
                return Failed("The backup is larger than the cloud storage limit allows.");

            // A zero-of-total report first, so progress shows the Upload stage before the client's
            // first byte count.
            progress?.Report(new CloudBackupProgress("Upload", 0, encryptedSize));
            var upload = await access.Client.UploadCloudBackupAsync(
                prepared.UploadUrl,
                encryptedPath,
                new TransferProgress(progress, "Upload"),
                cancellationToken);
            if (!upload.IsSuccessful)
                return Failed(upload.Message);

            // The server is told the ciphertext's size and lowercase SHA-256 hex, plus the
            // plaintext size from packaging; RestoreAsync later checks a download against a size
            // and hash the server returns.
            var completed = await access.Client.CompleteCloudBackupAsync(
                new WellaliaCloudBackupCompleteRequest(
                    ProductCode, access.LicenseKey, MachineCode, prepared.BackupId, encryptedSize,
                    await Sha256Async(encryptedPath, cancellationToken), package.PlaintextSizeBytes, DateTime.UtcNow, Nonce()),
                access.Token,
                cancellationToken);
            if (!completed.IsCompleted)
                return Failed(completed.Message);

            // Runs only after the backup is completed, and its deletion results do not change this
            // method's success; a limit of zero or less prunes nothing.
            if (entitlement.RetentionLimit > 0)
                await PruneAsync(entitlement.RetentionLimit, cancellationToken);
            Log.Information("Cloud backup {BackupId} created", prepared.BackupId);
            // The created item is null when the server's completion answer carries no summary.
            return new CloudBackupOperationResult(true, "Cloud backup created.", false, completed.Backup is null ? null : ToItem(completed.Backup));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or InvalidDataException or CryptographicException or FormatException or System.Text.Json.JsonException)
        {
            // Only the listed exception types become a failed result; any other, such as a
            // cancellation, propagates to the caller after cleanup.
            Log.Warning(exception, "Cloud backup failed");
            return Failed(exception.Message);
        }
        finally
        {
            DeleteWorkingRoot(workingRoot);
        }
    }

    /// <summary>
    /// Allowed with a view-only licence, so a lapsed school keeps its backups. Nothing is replaced
    /// now: the checked backup is staged and applied at the next start.
    /// </summary>
    public async Task<CloudBackupOperationResult> RestoreAsync(
        string backupId,
        IProgress<CloudBackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var access = await GetAccessAsync(false, cancellationToken);
        if (access.Failure is { } failure)
            return Failed(failure);

        var download = await access.Client.RequestCloudBackupDownloadAsync(
            new WellaliaCloudBackupDownloadRequest(ProductCode, access.LicenseKey, MachineCode, backupId, DateTime.UtcNow, Nonce()),
            access.Token,
            cancellationToken);
        // Nothing touches the disk until the server returns a download URL, size, hash and key.
        if (!download.IsAvailable)
            return Failed(download.Message);

        var workingRoot = CreateWorkingRoot();
        try
        {
            var encryptedPath = Path.Combine(workingRoot, "madrasati-backup.enc");
            progress?.Report(new CloudBackupProgress("Download", 0, download.CiphertextSizeBytes));
            var transfer = await access.Client.DownloadCloudBackupAsync(
                download.DownloadUrl,
                encryptedPath,
                new TransferProgress(progress, "Download"),
                cancellationToken);
            if (!transfer.IsSuccessful)
                return Failed(transfer.Message);

            progress?.Report(new CloudBackupProgress("Verify", 0, null));
            // Size and hash are checked before decryption, so a corrupt or partial download fails
            // here with an integrity message instead of as a decryption error; the hash comparison
            // ignores case.
            if (new FileInfo(encryptedPath).Length != download.CiphertextSizeBytes ||
                !string.Equals(await Sha256Async(encryptedPath, cancellationToken), download.CiphertextSha256, StringComparison.OrdinalIgnoreCase))
                return Failed("The downloaded cloud backup failed its integrity check.");

            var archivePath = Path.Combine(workingRoot, "madrasati-backup.zip");
            // Decrypting also authenticates every chunk; a tampered, reordered or truncated file
            // throws CryptographicException.
            await DecryptAsync(encryptedPath, archivePath, Convert.FromBase64String(download.DataKeyBase64), progress, cancellationToken);
            progress?.Report(new CloudBackupProgress("Validate", 0, null));
            var extractedRoot = Path.Combine(workingRoot, "extracted");
            var restore = await _package.ExtractAndValidateAsync(archivePath, extractedRoot, cancellationToken);
            // Staging must finish here: the finally below deletes the working folder, extracted
            // files included.
            await PendingCloudRestoreApplier.WritePendingAsync(AcademicYearDatabaseManager.GetAppDataFolder(), extractedRoot, restore, cancellationToken);
            Log.Information("Cloud backup {BackupId} staged for restore", backupId);
            return new CloudBackupOperationResult(true, "Backup is ready. Restart Madrasati to apply it.", true, download.Backup is null ? null : ToItem(download.Backup));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or InvalidDataException or CryptographicException or FormatException or System.Text.Json.JsonException)
        {
            Log.Warning(exception, "Cloud restore of {BackupId} failed", backupId);
            // Any CryptographicException, a wrong key and a cut-short file alike, gets the one
            // decryption message; other failures show their own text.
            return Failed(exception is CryptographicException ? "The cloud backup could not be decrypted." : exception.Message);
        }
        finally
        {
            DeleteWorkingRoot(workingRoot);
        }
    }

    public async Task<CloudBackupOperationResult> DeleteAsync(string backupId, CancellationToken cancellationToken = default)
    {
        var access = await GetAccessAsync(false, cancellationToken);
        if (access.Failure is { } failure)
            return Failed(failure);

        var response = await access.Client.DeleteCloudBackupAsync(
            new WellaliaCloudBackupDeleteRequest(ProductCode, access.LicenseKey, MachineCode, backupId, DateTime.UtcNow, Nonce()),
            access.Token,
            cancellationToken);
        return new CloudBackupOperationResult(response.IsDeleted, response.Message);
    }

    /// <summary>
    /// Keeps the retentionCount newest backups; older ones are deleted unless protected.
    /// </summary>
    public async Task<int> PruneAsync(int retentionCount, CancellationToken cancellationToken = default)
    {
        var access = await GetAccessAsync(false, cancellationToken);
        // Returns 0 when access is refused, so a pruning failure raises nothing.
        if (access.Failure is not null)
            return 0;

        var list = await RequestListAsync(access, cancellationToken);
        var deleted = 0;
        // The list is newest first, so Skip keeps the retentionCount newest, and protected backups
        // among them count toward it. Example: limit 3 over five backups with the fourth protected
        // deletes only the fifth. A negative count acts as zero.
        foreach (var backup in list.Backups.Skip(Math.Max(0, retentionCount)).Where(backup => !backup.IsProtected))
        {
            var response = await access.Client.DeleteCloudBackupAsync(
                new WellaliaCloudBackupDeleteRequest(ProductCode, access.LicenseKey, MachineCode, backup.Id, DateTime.UtcNow, Nonce()),
                access.Token,
                cancellationToken);
            // Only successful deletions are counted; a refused one is passed over without stopping
            // the loop.
            if (response.IsDeleted)
                deleted++;
        }

        return deleted;
    }

    /// <summary>
    /// Null when no backup is due: cloud backup may not create, or the newest backup is less
    /// than a day old.
    /// </summary>
    public async Task<CloudBackupOperationResult?> CreateAutomaticBackupIfDueAsync(CancellationToken cancellationToken = default)
    {
        // Each step here validates the licence again through GetAccessAsync; an unresolved
        // entitlement or one without CanCreate means no backup is due.
        var entitlement = await GetEntitlementAsync(cancellationToken);
        if (!entitlement.IsResolved || !entitlement.CanCreate)
            return null;

        var list = await ListAsync(cancellationToken);
        // Due only when no listed backup is newer than one day: one made 23 hours ago returns
        // null, while an empty list starts a backup. An unavailable list also returns null.
        if (!list.IsAvailable || list.Backups.Any(backup => backup.CreatedOnUtc > DateTime.UtcNow - AutomaticBackupInterval))
            return null;

        // CreateAsync repeats the entitlement check and reports progress to no one.
        return await CreateAsync(null, cancellationToken);
    }

    private string ProductCode => _licenseService.ProductCode;

    private string MachineCode => _licenseService.MachineCode;

    /// <summary>
    /// The licence's key identifies the school to the server and the device-session token
    /// authenticates the call. An expired licence may still list and restore; creating needs an
    /// active one.
    /// </summary>
    private async Task<CloudAccess> GetAccessAsync(bool requireActiveLicense, CancellationToken cancellationToken)
    {
        // The licence is validated on every call, so each operation sees its current state.
        var validation = await _licenseService.ValidateCurrentLicenseAsync("CloudBackup");
        var licenseKey = validation.License?.LicenseKey;
        // An invalid licence, or a valid one without a key, is refused with IsResolved true.
        if (!validation.IsValid || string.IsNullOrWhiteSpace(licenseKey))
            return CloudAccess.Refused(true, "An active license is required for cloud backup.");
        // A view-only licence is refused only when the caller asks for an active one.
        if (requireActiveLicense && validation.IsExpiredReadOnly)
            return CloudAccess.Refused(true, "An active license is required to create a cloud backup; the license is view-only.");

        var token = await _licenseService.GetDeviceSessionTokenAsync(false, cancellationToken);
        // A blank token is refused with IsResolved false, which GetEntitlementAsync reports as
        // Unavailable.
        if (string.IsNullOrWhiteSpace(token))
            return CloudAccess.Refused(false, "Reconnect your account to use cloud backup.");

        // A new client is made for each access, pointed at the licence service's online activation
        // endpoint.
        return new CloudAccess(new WellaliaOnlineActivationClient(null, _licenseService.OnlineActivationEndpoint), licenseKey, token, null, true);
    }

    /// <summary>
    /// Each chunk of the archive is sealed on its own as nonce, tag and ciphertext; its index and
    /// whether it is the last are authenticated with it, so chunks cannot be reordered or cut off.
    /// </summary>
    private static async Task EncryptAsync(string sourcePath, string destinationPath, byte[] key, IProgress<CloudBackupProgress>? progress, CancellationToken cancellationToken)
    {
        using var aes = new AesGcm(key, TagSize);
        await using var source = File.OpenRead(sourcePath);
        await using var target = File.Create(destinationPath);
        var plain = new byte[ChunkSize];
        var nonce = new byte[NonceSize];
        var tag = new byte[TagSize];
        var cipher = new byte[ChunkSize];
        long index = 0;
        do
        {
            // Fills the whole buffer unless the file ends first, so only the last chunk can be
            // short; an empty archive still gives one zero-length chunk, 28 bytes on disk.
            var read = await source.ReadAtLeastAsync(plain, ChunkSize, false, cancellationToken);
            // A fresh random nonce per chunk, written in front of it so decryption can read it
            // back.
            RandomNumberGenerator.Fill(nonce);
            // The chunk is last when reading reached the file's end. Example: a 2.5 MiB archive
            // makes chunks of 1 MiB, 1 MiB and 0.5 MiB with indices 0 to 2, the third flagged
            // last, and a file 84 bytes larger than the archive.
            aes.Encrypt(nonce, plain.AsSpan(0, read), cipher.AsSpan(0, read), tag, ChunkData(index++, source.Position == source.Length));
            // Layout per chunk: 12-byte nonce, 16-byte tag, then ciphertext the same length as the
            // plaintext.
            await target.WriteAsync(nonce, cancellationToken);
            await target.WriteAsync(tag, cancellationToken);
            await target.WriteAsync(cipher.AsMemory(0, read), cancellationToken);
            progress?.Report(new CloudBackupProgress("Encrypt", source.Position, source.Length));
        }
        while (source.Position < source.Length);
    }

    private static async Task DecryptAsync(string sourcePath, string destinationPath, byte[] key, IProgress<CloudBackupProgress>? progress, CancellationToken cancellationToken)
    {
        using var aes = new AesGcm(key, TagSize);
        await using var source = File.OpenRead(sourcePath);
        await using var target = File.Create(destinationPath);
        var nonce = new byte[NonceSize];
        var tag = new byte[TagSize];
        var cipher = new byte[ChunkSize];
        var plain = new byte[ChunkSize];
        long index = 0;
        do
        {
            // The chunk length is what remains after this chunk's nonce and tag, capped at
            // ChunkSize; for the 2,621,524-byte file of the example above this gives 1,048,576,
            // 1,048,576 and 524,288.
            var length = (int)Math.Min(ChunkSize, source.Length - source.Position - NonceSize - TagSize);
            // Fewer than 28 bytes left means a chunk's header is missing.
            if (length < 0)
                throw new CryptographicException("The cloud backup is cut short.");
            await source.ReadExactlyAsync(nonce, cancellationToken);
            await source.ReadExactlyAsync(tag, cancellationToken);
            await source.ReadExactlyAsync(cipher.AsMemory(0, length), cancellationToken);
            // The associated data is rebuilt from the reader's position, so a file cut at a chunk
            // boundary marks the wrong chunk as last and the tag check throws.
            aes.Decrypt(nonce, cipher.AsSpan(0, length), tag, plain.AsSpan(0, length), ChunkData(index++, source.Position == source.Length));
            await target.WriteAsync(plain.AsMemory(0, length), cancellationToken);
            progress?.Report(new CloudBackupProgress("Decrypt", source.Position, source.Length));
        }
        while (source.Position < source.Length);
    }

    /// <summary>
    /// Nine bytes of associated data: the index as a big-endian 64-bit integer, then 1 for the last
    /// chunk or 0.
    /// </summary>
    private static byte[] ChunkData(long index, bool isLast)
    {
        var data = new byte[9];
        BinaryPrimitives.WriteInt64BigEndian(data, index);
        data[8] = isLast ? (byte)1 : (byte)0;
        return data;
    }

    private static async Task<string> Sha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
    }

    /// <summary>
    /// Inside the app data folder, so the extracted restore can be moved into place without
    /// crossing drives.
    /// </summary>
    private static string CreateWorkingRoot()
    {
        // A new GUID-named folder per operation, so two operations never share one.
        var root = Path.Combine(AcademicYearDatabaseManager.GetAppDataFolder(), "CloudBackupWork", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    private static void DeleteWorkingRoot(string root)
    {
        try
        {
            // An IOException while deleting is only logged, so a leftover folder does not replace
            // the operation's result.
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }
        catch (IOException exception)
        {
            Log.Warning(exception, "Could not remove the cloud backup working folder {Root}", root);
        }
    }

    private static CloudBackupItem ToItem(WellaliaCloudBackupSummary summary)
        => new(summary.BackupId, summary.AppVersion, summary.AcademicYears ?? [], summary.SizeBytes, summary.CreatedOnUtc, summary.LastRestoredOnUtc, summary.IsProtected);

    private static CloudBackupOperationResult Failed(string message) => new(false, message);

    private static string Nonce() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// A set Failure means refused; then Client is null and the key and token are empty, so every
    /// caller checks Failure before using the client.
    /// </summary>
    private sealed record CloudAccess(WellaliaOnlineActivationClient Client, string LicenseKey, string Token, string? Failure, bool IsResolved)
    {
        public static CloudAccess Refused(bool isResolved, string message) => new(null!, string.Empty, string.Empty, message, isResolved);
    }

    /// <summary>
    /// Reports the client's byte counts as the given stage, on the reporting thread.
    /// </summary>
    private sealed class TransferProgress(IProgress<CloudBackupProgress>? progress, string stage) : IProgress<WellaliaCloudTransferProgress>
    {
        /// <summary>
        /// Passes the client's transferred and total counts through under the stage name given at
        /// construction.
        /// </summary>
        public void Report(WellaliaCloudTransferProgress value)
            => progress?.Report(new CloudBackupProgress(stage, value.BytesTransferred, value.TotalBytes));
    }
}
