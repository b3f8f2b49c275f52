/*
 * Tests local backups (create, list, restore, cleanup) and cloud backups of the active year's
 * database. Every test gets a fresh temporary folder because InitializeAsync points XDG_DATA_HOME
 * at it, and DisposeAsync restores the variable and deletes the folder. AppData and ActiveDatabase
 * are read on each access, so they follow that variable. The cloud tests run a licence server in
 * process, build the program's container with a proxy licence service pointing at it, and pass the
 * proxy's key to CloudStorage.Enable when cloud backup should be allowed.
 */
using System.Reflection;
using LicenseServer;
using Madrasati.Data;
using Madrasati.Domain.Enums;
using Madrasati.Services.Backup;
using Madrasati.Services.Licensing;
using Madrasati.Services.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.Services.Tests;

/// <summary>
/// Disabling parallelization keeps other tests from running while XDG_DATA_HOME, a process-wide
/// setting, points somewhere else.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppDataAloneCollection
{
    /// <summary>
    /// The collection name that the Collection attribute on BackupTests refers to.
    /// </summary>
    public const string Name = "Data folder of its own, run alone";
}

/// <summary>
/// Local and cloud backups of the active year's database, in a data folder of this class's own
/// (no other test runs meanwhile). The cloud tests use the licence-server stand-in in this process
/// and hand CloudBackupService a licensed answer of the test's own; only Enable, called here,
/// gives its key cloud backup.
/// </summary>
[Collection(AppDataAloneCollection.Name)]
public sealed class BackupTests : IAsyncLifetime
{
    /// <summary>
    /// Captured at construction so DisposeAsync can put back the value the rest of the run uses; if
    /// it was unset, null clears it again.
    /// </summary>
    private readonly string? _sharedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly DirectoryInfo _dataHome = Directory.CreateTempSubdirectory("madrasati-backup-");
    /// <summary>
    /// A property rather than a field, so it is evaluated after InitializeAsync has changed
    /// XDG_DATA_HOME.
    /// </summary>
    private string AppData => AcademicYearDatabaseManager.GetAppDataFolder();
    private string ActiveDatabase => AcademicYearDatabaseManager.GetActiveDatabasePath(AppData);

    public Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome.FullName);
        return Task.CompletedTask;
    }

    public Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _sharedDataHome);
        // Closes pooled SQLite connections so no database file in the folder is still held open
        // when it is deleted.
        SqliteConnection.ClearAllPools();
        _dataHome.Delete(true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task A_local_backup_is_listed_newest_first_and_restoring_it_brings_the_data_back_after_a_safety_copy()
    {
        await using var host = await ServiceHost.StartAsync(ActiveDatabase);
        host.SignIn(UserRole.Admin);
        var backups = host.Get<IBackupService>();
        var folder = Path.Combine(_dataHome.FullName, "chosen");
        await host.AddStudentAsync("Omar");

        // Two backups go into a chosen folder; the listing returns them newest first.
        var first = await backups.CreateBackupAsync(folder);
        var second = await backups.CreateBackupAsync(folder);
        Assert.True(second.Success, second.Message);
        Assert.Equal([second.Path, first.Path], (await backups.GetBackupsAsync(folder)).Select(b => b.Path));

        await host.AddStudentAsync("Ali");
        // Ali was added after the first backup, so restoring it must leave only Omar and must
        // first make a safety copy of the current state.
        var restored = await backups.RestoreBackupAsync(first.Path);
        Assert.True(restored.Success, restored.Message);
        Assert.True(File.Exists(restored.SafetyBackupPath));
        Assert.Equal(["Omar"], await host.Get<AppDbContext>().Students.Select(s => s.FirstName).ToListAsync());
        // The safety copy is written where the listing of the chosen folder finds it.
        Assert.Contains(restored.SafetyBackupPath, (await backups.GetBackupsAsync(folder)).Select(b => b.Path));
    }

    [Fact]
    public async Task A_missing_database_or_a_file_that_is_not_a_Madrasati_database_is_refused_with_its_message()
    {
        // The host uses elsewhere.db, while the backup service reports the database missing
        // because nothing exists at the active path of the fresh data folder.
        await using var host = await ServiceHost.StartAsync(Path.Combine(_dataHome.FullName, "elsewhere.db"));
        host.SignIn(UserRole.Admin);
        var backups = host.Get<IBackupService>();
        Assert.Equal("Database file was not found.", (await backups.CreateBackupAsync()).Message);

        // Two files are refused with the same message: plain text, and a real SQLite database that
        // only has an unrelated Items table.
        var text = Path.Combine(_dataHome.FullName, "notes.db");
        await File.WriteAllTextAsync(text, "not a database");
        var otherDatabase = Path.Combine(_dataHome.FullName, "other.db");
        // Pooling=False closes the file when the connection is disposed, so the restore attempt
        // opens it fresh.
        await using (var connection = new SqliteConnection($"Data Source={otherDatabase};Pooling=False"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE Items (Id INTEGER PRIMARY KEY);";
            await command.ExecuteNonQueryAsync();
        }

        foreach (var path in new[] { text, otherDatabase })
        {
            var result = await backups.RestoreBackupAsync(path);
            Assert.False(result.Success);
            Assert.Equal("The selected file is not a valid Madrasati database backup.", result.Message);
        }
        // A path that does not exist gets its own message instead of the invalid-backup one.
        Assert.Equal("Backup file was not found.", (await backups.RestoreBackupAsync(text + ".missing")).Message);
    }

    [Fact]
    public async Task Cleanup_keeps_the_backups_of_the_most_recent_days_and_removes_older_ones()
    {
        await using var host = await ServiceHost.StartAsync(ActiveDatabase);
        var backups = host.Get<IBackupService>();
        var paths = new List<string>();
        // Backups are aged 0, 0, 10 and 20 days. keepDaily: 2 keeps the two most recent days,
        // today with two files and the day ten days back, so only the 20-day file is removed. The
        // limit counts days, not files.
        foreach (var daysAgo in new[] { 0, 0, 10, 20 })
        {
            var path = (await backups.CreateBackupAsync()).Path;
            // All four files are created now, so only their last write time makes them different
            // ages to the cleanup.
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysAgo));
            paths.Add(path);
        }

        await backups.CleanupOldBackupsAsync(keepDaily: 2);

        Assert.Equal(paths.Take(3).Order(), (await backups.GetBackupsAsync()).Select(b => b.Path).Order());
        // With no folder given, backups go under the default backup folder.
        Assert.StartsWith(backups.GetDefaultBackupFolder(), paths[0]);
    }

    [Fact]
    public async Task Backups_are_listed_from_the_backup_folder_saved_after_the_service_first_read_the_settings()
    {
        await using var host = await ServiceHost.StartAsync(ActiveDatabase);
        host.SignIn(UserRole.Admin);
        var backups = host.Get<IBackupService>();
        var folder = Path.Combine(_dataHome.FullName, "chosen");
        // The first listing reads the settings before BackupFolder is set.
        Assert.Empty(await backups.GetBackupsAsync());

        var settingsService = host.Get<ISettingsService>();
        var settings = await settingsService.GetAsync();
        settings.BackupFolder = folder;
        await settingsService.SaveAsync(settings);
        var made = await backups.CreateBackupAsync(folder);

        // The listing with no folder now uses the saved BackupFolder, so the service does not keep
        // the settings it read first.
        Assert.Equal([made.Path], (await backups.GetBackupsAsync()).Select(b => b.Path));
    }

    [Fact]
    public async Task Cloud_backup_is_not_enabled_unless_the_licence_server_gives_it()
    {
        // Port 0 lets the system pick a free port; server.Urls then gives the real address that
        // StartWithLicenceAsync uses.
        await using var server = await LicenseServerStandIn.StartAsync("http://127.0.0.1:0");
        // This key is never passed to CloudStorage.Enable, so the server grants no cloud backup.
        await using var services = await StartWithLicenceAsync(server, "MDRS-NOT-PAID");
        var cloud = services.GetRequiredService<ICloudBackupService>();

        var entitlement = await cloud.GetEntitlementAsync();
        // With the status "Disabled" every operation refuses: create returns a message, the list
        // is unavailable and the automatic backup returns null.
        Assert.Equal(("Disabled", false, false), (entitlement.Status, entitlement.CanCreate, entitlement.CanRestore));
        Assert.Contains("not enabled", (await cloud.CreateAsync()).Message);
        Assert.False((await cloud.ListAsync()).IsAvailable);
        Assert.Null(await cloud.CreateAutomaticBackupIfDueAsync());
    }

    [Fact]
    public async Task An_enabled_cloud_backup_is_created_listed_within_retention_restored_at_the_next_start_and_deleted()
    {
        await using var server = await LicenseServerStandIn.StartAsync("http://127.0.0.1:0");
        // The retention limit of 1 keeps one backup, so after the automatic backup and the manual
        // one only the manual one is listed.
        CloudStorage.Enable("MDRS-CLOUD-PAID", retentionLimit: 1);
        var stages = new List<string>();
        // SyncProgress calls back on the reporting thread, so the stages are recorded in order
        // before the assertions read them.
        var progress = new SyncProgress(p => stages.Add(p.Stage));
        string backupId;
        await using (var services = await StartWithLicenceAsync(server, "MDRS-CLOUD-PAID"))
        {
            var cloud = services.GetRequiredService<ICloudBackupService>();
            Assert.True((await cloud.GetEntitlementAsync()).CanCreate);
            // The first automatic call makes a backup because none exists yet; the second returns
            // null because one was just made.
            var older = await cloud.CreateAutomaticBackupIfDueAsync();
            Assert.True(older?.Success, older?.Message);
            Assert.Null(await cloud.CreateAutomaticBackupIfDueAsync());

            await AddStudentAsync(services, "Omar");
            var created = await cloud.CreateAsync(progress);
            Assert.True(created.Success, created.Message);
            var listed = Assert.Single((await cloud.ListAsync()).Backups);
            Assert.Equal(created.Backup!.Id, listed.Id);
            backupId = listed.Id;

            await AddStudentAsync(services, "Ali");
            // Restore only stages the download and asks for a restart, so the open database still
            // has Ali until the pending restore is applied.
            var restore = await cloud.RestoreAsync(backupId, progress);
            Assert.True(restore.Success && restore.RequiresRestart, restore.Message);
            // Distinct keeps first-seen order: the four create stages, then the four restore
            // stages.
            Assert.Equal(["Snapshot", "Compress", "Encrypt", "Upload", "Download", "Verify", "Decrypt", "Validate"], stages.Distinct());
        }

        // Releases pooled connections so the file can be replaced when the pending restore is
        // applied.
        SqliteConnection.ClearAllPools();
        // True means a staged restore was found in the data folder and applied.
        Assert.True(await PendingCloudRestoreApplier.ApplyIfPendingAsync(AppData));
        await using (var services = await StartWithLicenceAsync(server, "MDRS-CLOUD-PAID"))
        {
            // After the restart the database holds only the student who was there when the backup
            // was made.
            Assert.Equal(["Omar"], await services.GetRequiredService<AppDbContext>().Students.Select(s => s.FirstName).ToListAsync());
            var cloud = services.GetRequiredService<ICloudBackupService>();
            Assert.True((await cloud.DeleteAsync(backupId)).Success);
            Assert.Empty((await cloud.ListAsync()).Backups);
        }
    }

    /// <summary>
    /// The program's container on the active database, with the test's own licence answer in
    /// place of the licence service.
    /// </summary>
    private async Task<ServiceProvider> StartWithLicenceAsync(WebApplication server, string licenseKey)
    {
        // DispatchProxy.Create returns an ILicenseService whose calls all go to
        // LicensedAnswer.Invoke; the cast through object reaches Set on the proxy instance.
        var licence = DispatchProxy.Create<ILicenseService, LicensedAnswer>();
        ((LicensedAnswer)(object)licence).Set(new Uri(server.Urls.First() + "/api/licensing/activate"), licenseKey);
        // In Microsoft dependency injection the last registration wins for a single resolve, so
        // this proxy replaces the program's licence service.
        var services = new ServiceCollection().AddDataLayer(ActiveDatabase).AddServices().AddSingleton(licence).BuildServiceProvider();
        await services.MigrateDatabaseAsync();
        // Services check this signed-in admin before cloud operations.
        services.GetRequiredService<Security.ICurrentUserContext>().User = new() { Username = "admin", Role = UserRole.Admin, IsActive = true };
        return services;
    }

    private static async Task AddStudentAsync(IServiceProvider services, string firstName)
        => await services.GetRequiredService<Students.IStudentService>().AddAsync(new()
        {
            FirstName = firstName, LastName = "Test", Gender = Gender.Male, ParentPhone = "0550000000",
            DateOfBirth = new DateTime(2014, 3, 1), EnrollmentDate = DateTime.UtcNow
        });

    /// <summary>
    /// A valid licence with a key, a device-session token, and the stand-in's address.
    /// </summary>
    public class LicensedAnswer : DispatchProxy
    {
        /// <summary>
        /// Filled by Set before any call reaches Invoke.
        /// </summary>
        private Uri _endpoint = null!;
        private string _licenseKey = null!;

        public void Set(Uri endpoint, string licenseKey) => (_endpoint, _licenseKey) = (endpoint, licenseKey);

        /// <summary>
        /// Property getters arrive as get_ names. Any member not listed throws
        /// NotSupportedException, so an unexpected call fails the test. The payload carries the key
        /// that the server compares with the key given to Enable.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_ProductCode" => "MADRASATI",
            "get_MachineCode" => "TEST-MACHINE",
            "get_OnlineActivationEndpoint" => _endpoint,
            "ValidateCurrentLicenseAsync" => Task.FromResult(new LicenseValidationResult(true, "Licensed.",
                new LicensePayload("L1", "School", "ONE_YEAR", "TEST-MACHINE", DateTime.UtcNow, null, 0, [], LicenseKey: _licenseKey))),
            "GetDeviceSessionTokenAsync" => Task.FromResult<string?>("session-token"),
            _ => throw new NotSupportedException(method.Name)
        };
    }

    /// <summary>
    /// Forwards each report straight to the callback, without posting it to a synchronization
    /// context.
    /// </summary>
    private sealed class SyncProgress(Action<CloudBackupProgress> report) : IProgress<CloudBackupProgress>
    {
        public void Report(CloudBackupProgress value) => report(value);
    }
}
