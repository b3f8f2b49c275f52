// Part of the licence-server stand-in (see Program.cs): its cloud-backup storage. It keeps the
// encrypted backups that are uploaded, in memory, lists them, serves them back and deletes them.
// Cloud backup is a paid feature: every licence is answered "not enabled" unless a test's own call
// to Enable gives its key the feature; nothing in the program or its settings can.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Wellalia.Licensing;

namespace LicenseServer;

public static class CloudStorage
{
    public const string NotEnabledMessage = "Cloud backup is not enabled for this licence.";

    private static readonly ConcurrentDictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, StoredBackup> Objects = new();

    /// <summary>
    /// For tests only: gives the licence key cloud backup with this quota and retention limit.
    /// </summary>
    public static void Enable(string licenseKey, long quotaBytes = 64L * 1024 * 1024, int retentionLimit = 3)
        => Accounts[licenseKey.Trim()] = new Account(quotaBytes, retentionLimit);

    /// <summary>
    /// The calls under cloud-backup/ need a bearer token; the object addresses that prepare and
    /// download hand out are used without one.
    /// </summary>
    public static void Map(RouteGroupBuilder cloud)
    {
        var calls = cloud.MapGroup("").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)
                ? await next(context)
                : Results.Unauthorized());

        calls.MapPost("entitlement", (WellaliaCloudBackupEntitlementRequest request) =>
        {
            if (!Accounts.TryGetValue(request.LicenseKey.Trim(), out var account))
                return new WellaliaCloudBackupEntitlementResponse(true, NotEnabledMessage, WellaliaCloudBackupEntitlementStatuses.Disabled, false, false, false, null, 0, 0, 0);
            lock (account)
                return new WellaliaCloudBackupEntitlementResponse(
                    true, "Cloud backup is active.", WellaliaCloudBackupEntitlementStatuses.Active,
                    true, true, true, null, account.QuotaBytes, account.UsedBytes, account.RetentionLimit);
        });

        calls.MapPost("prepare", (WellaliaCloudBackupPrepareRequest request) =>
        {
            if (!Accounts.TryGetValue(request.LicenseKey.Trim(), out var account))
                return new WellaliaCloudBackupPrepareResponse(false, NotEnabledMessage, string.Empty, string.Empty, string.Empty, null, 0);
            lock (account)
            {
                var free = account.QuotaBytes - account.UsedBytes;
                if (free <= 0)
                    return new WellaliaCloudBackupPrepareResponse(false, "The cloud storage quota is used up.", string.Empty, string.Empty, string.Empty, null, 0);
                var backup = new StoredBackup(account, Guid.NewGuid().ToString("N"), request.ProductCode, request.AppVersion, request.AcademicYears.ToList(),
                    Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), DateTime.UtcNow, free);
                Objects[backup.Id] = backup;
                return new WellaliaCloudBackupPrepareResponse(true, "Upload the encrypted backup.", backup.Id, ObjectPath(backup.Id), backup.DataKeyBase64, null, free);
            }
        });

        cloud.MapPut("objects/{id}", async (string id, HttpRequest http) =>
        {
            if (!Objects.TryGetValue(id, out var backup) || backup.CompletedOnUtc is not null)
                return Results.NotFound();
            using var body = new MemoryStream();
            await http.Body.CopyToAsync(body);
            if (body.Length > backup.MaxUploadBytes)
                return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            lock (backup.Account)
                backup.Content = body.ToArray();
            return Results.Ok();
        });

        calls.MapPost("complete", (WellaliaCloudBackupCompleteRequest request) =>
        {
            if (!Accounts.TryGetValue(request.LicenseKey.Trim(), out var account))
                return new WellaliaCloudBackupCompleteResponse(false, NotEnabledMessage, null);
            lock (account)
            {
                if (!Objects.TryGetValue(request.BackupId, out var backup) || backup.Account != account || backup.Content is null
                    || backup.Content.LongLength != request.CiphertextSizeBytes
                    || !string.Equals(Convert.ToHexString(SHA256.HashData(backup.Content)), request.CiphertextSha256, StringComparison.OrdinalIgnoreCase))
                    return new WellaliaCloudBackupCompleteResponse(false, "The uploaded backup does not match what was announced.", null);
                if (account.UsedBytes + backup.Content.LongLength > account.QuotaBytes)
                    return new WellaliaCloudBackupCompleteResponse(false, "The cloud storage quota is used up.", null);
                backup.CompletedOnUtc = DateTime.UtcNow;
                account.Backups.Add(backup);
                return new WellaliaCloudBackupCompleteResponse(true, "Cloud backup stored.", backup.Summary());
            }
        });

        calls.MapPost("list", (WellaliaCloudBackupListRequest request) =>
        {
            if (!Accounts.TryGetValue(request.LicenseKey.Trim(), out var account))
                return new WellaliaCloudBackupListResponse(false, NotEnabledMessage, [], 0);
            lock (account)
                return new WellaliaCloudBackupListResponse(
                    true, "Cloud backups listed.", account.Backups.OrderByDescending(item => item.CreatedOnUtc).Select(item => item.Summary()).ToList(), account.RetentionLimit);
        });

        calls.MapPost("download", (WellaliaCloudBackupDownloadRequest request) =>
        {
            if (!Accounts.TryGetValue(request.LicenseKey.Trim(), out var account))
                return new WellaliaCloudBackupDownloadResponse(false, NotEnabledMessage, string.Empty, string.Empty, string.Empty, 0, null, null);
            lock (account)
            {
                var backup = account.Backups.FirstOrDefault(item => item.Id == request.BackupId);
                if (backup is null)
                    return new WellaliaCloudBackupDownloadResponse(false, "The cloud backup was not found.", string.Empty, string.Empty, string.Empty, 0, null, null);
                backup.LastRestoredOnUtc = DateTime.UtcNow;
                return new WellaliaCloudBackupDownloadResponse(
                    true, "Download the encrypted backup.", ObjectPath(backup.Id), backup.DataKeyBase64,
                    Convert.ToHexString(SHA256.HashData(backup.Content!)).ToLowerInvariant(), backup.Content!.LongLength, null, backup.Summary());
            }
        });

        cloud.MapGet("objects/{id}", (string id) =>
            Objects.TryGetValue(id, out var backup) && backup.CompletedOnUtc is not null
                ? Results.Bytes(backup.Content!, "application/octet-stream")
                : Results.NotFound());

        calls.MapPost("delete", (WellaliaCloudBackupDeleteRequest request) =>
        {
            if (!Accounts.TryGetValue(request.LicenseKey.Trim(), out var account))
                return new WellaliaCloudBackupDeleteResponse(false, NotEnabledMessage);
            lock (account)
            {
                var backup = account.Backups.FirstOrDefault(item => item.Id == request.BackupId);
                if (backup is null)
                    return new WellaliaCloudBackupDeleteResponse(false, "The cloud backup was not found.");
                account.Backups.Remove(backup);
                Objects.TryRemove(backup.Id, out _);
                return new WellaliaCloudBackupDeleteResponse(true, "Cloud backup deleted.");
            }
        });
    }

    /// <summary>
    /// Relative to the activation endpoint, as the client resolves it.
    /// </summary>
    private static string ObjectPath(string id) => $"cloud-backup/objects/{id}";

    private sealed class Account(long quotaBytes, int retentionLimit)
    {
        public long QuotaBytes { get; } = quotaBytes;
        public int RetentionLimit { get; } = retentionLimit;
        public List<StoredBackup> Backups { get; } = [];
        public long UsedBytes => Backups.Sum(item => item.Content!.LongLength);
    }

    private sealed class StoredBackup(Account account, string id, string productCode, string appVersion, IReadOnlyList<string> academicYears, string dataKeyBase64, DateTime createdOnUtc, long maxUploadBytes)
    {
        public Account Account { get; } = account;
        public string Id { get; } = id;
        public string DataKeyBase64 { get; } = dataKeyBase64;
        public DateTime CreatedOnUtc { get; } = createdOnUtc;
        public long MaxUploadBytes { get; } = maxUploadBytes;
        public byte[]? Content { get; set; }
        public DateTime? CompletedOnUtc { get; set; }
        public DateTime? LastRestoredOnUtc { get; set; }

        public WellaliaCloudBackupSummary Summary()
            => new(Id, productCode, appVersion, academicYears, Content?.LongLength ?? 0, CreatedOnUtc, CompletedOnUtc, LastRestoredOnUtc, "Completed", false);
    }
}
