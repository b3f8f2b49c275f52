/*
 * Manages academic years, each kept as its own database file under an app data folder, with one
 * year label recorded as active. Listing reads the files present and flags the active one.
 * Creating builds a separate service provider bound to the new file, migrates it, copies the
 * school settings and active users from the current database, and only then marks the new year
 * active; if any of that throws, the file is deleted. Switching only changes the recorded label,
 * and both create and switch tell the user to restart before the choice takes effect.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Licensing;
using Madrasati.Services.Security;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.Services.AcademicYears;

public sealed class AcademicYearService : IAcademicYearService
{
    /// <summary>
    /// Context of the year the app is running on now; CreateYearAsync reads settings and users from
    /// it.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly ICurrentUserContext _currentUser;
    private readonly ILicenseAccessState _licenseAccessState;
    /// <summary>
    /// Folder holding the year databases and the active label; the internal constructor lets a
    /// caller supply it instead of the default.
    /// </summary>
    private readonly string _appDataFolder;

    public AcademicYearService(
        AppDbContext db,
        ICurrentUserContext currentUser,
        ILicenseAccessState licenseAccessState)
        : this(db, currentUser, licenseAccessState, AcademicYearDatabaseManager.GetAppDataFolder())
    {
    }

    internal AcademicYearService(
        AppDbContext db,
        ICurrentUserContext currentUser,
        ILicenseAccessState licenseAccessState,
        string appDataFolder)
    {
        _db = db;
        _currentUser = currentUser;
        _licenseAccessState = licenseAccessState;
        _appDataFolder = appDataFolder;
    }

    /// <summary>
    /// Read again on every access, so a label set by CreateYearAsync or SwitchYear shows here at
    /// once, even though the open database does not change.
    /// </summary>
    public string CurrentYearLabel => AcademicYearDatabaseManager.GetActiveYearLabel(_appDataFolder);

    public IReadOnlyList<AcademicYearInfo> GetYears()
    {
        // Read once so every entry is compared against the same label, ignoring case.
        var active = CurrentYearLabel;
        return AcademicYearDatabaseManager.GetAvailableYears(_appDataFolder)
            .Select(year => new AcademicYearInfo(
                year.Label,
                year.Path,
                year.SizeBytes,
                string.Equals(year.Label, active, StringComparison.OrdinalIgnoreCase),
                year.IsLegacy))
            .ToList();
    }

    public async Task<AcademicYearOperationResult> CreateYearAsync(string label)
    {
        ServiceOperationGuard.RequireAdministrator(_currentUser, "create academic years");
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);

        // Normalized before the legacy check and the path lookups so all of them see the same
        // form.
        label = AcademicYearDatabaseManager.NormalizeLabel(label);
        if (AcademicYearDatabaseManager.IsLegacyLabel(label))
            return new AcademicYearOperationResult(false, "Cannot create the legacy database.");

        var databasePath = AcademicYearDatabaseManager.GetDatabasePath(_appDataFolder, label);
        if (AcademicYearDatabaseManager.GetExistingDatabasePath(_appDataFolder, label) != null)
            return new AcademicYearOperationResult(false, "Academic year already exists.");

        // A separate provider points only at the new file, so _db stays on the current year; the
        // license state is shared as a singleton.
        var services = new ServiceCollection()
            .AddSingleton(_licenseAccessState)
            .AddDataLayer(databasePath)
            .BuildServiceProvider();

        try
        {
            // Migration creates the schema in the new file before any data is copied into it.
            await services.MigrateDatabaseAsync();
            var targetDb = services.GetRequiredService<AppDbContext>();
            try
            {
                // Checks repeat after each await, so a change of user or license during the slow
                // steps stops the create before data is written or the year is made active.
                ServiceOperationGuard.RequireAdministrator(_currentUser, "create academic years");
                ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);
                await CopyYearStartDataAsync(targetDb, label);

                ServiceOperationGuard.RequireAdministrator(_currentUser, "create academic years");
                ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);
                AcademicYearDatabaseManager.SetActiveYearLabel(_appDataFolder, label);
                return new AcademicYearOperationResult(true, "Academic year created. Restart the app to use it.");
            }
            finally
            {
                if (targetDb != null)
                    await targetDb.DisposeAsync();
            }
        }
        catch
        {
            // A year that fails once its file is made is removed, so a retry can create it and
            // the list never offers a year with no settings or users.
            await services.DisposeAsync();
            // Pooled SQLite connections can keep the file open, which would make the delete fail.
            SqliteConnection.ClearAllPools();
            File.Delete(databasePath);
            // Rethrown so the caller sees the original error.
            throw;
        }
        finally
        {
            await services.DisposeAsync();
        }
    }

    public AcademicYearOperationResult SwitchYear(string label)
    {
        ServiceOperationGuard.RequireAdministrator(_currentUser, "switch academic years");
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);
        label = AcademicYearDatabaseManager.NormalizeLabel(label);
        // Null when no database matches; File.Exists returns false for null, so that case gives
        // the failure result.
        var path = AcademicYearDatabaseManager.GetExistingDatabasePath(_appDataFolder, label);
        if (!File.Exists(path))
            return new AcademicYearOperationResult(false, "Academic year database was not found.");

        AcademicYearDatabaseManager.SetActiveYearLabel(_appDataFolder, label);
        return new AcademicYearOperationResult(true, "Academic year selected. Restart the app to use it.");
    }

    private async Task CopyYearStartDataAsync(AppDbContext targetDb, string label)
    {
        // When the current database has no settings row, the copy falls back to empty strings,
        // Arabic, WarshAh and SetupCompleted true.
        var settings = await _db.AppSettings.AsNoTracking().FirstOrDefaultAsync();
        // Clears any settings rows the migration may have seeded, so the new year ends with
        // exactly one.
        targetDb.AppSettings.RemoveRange(targetDb.AppSettings);
        targetDb.AppSettings.Add(new AppSettings
        {
            SchoolName = settings?.SchoolName ?? string.Empty,
            SchoolNameAr = settings?.SchoolNameAr ?? string.Empty,
            SchoolAddress = settings?.SchoolAddress ?? string.Empty,
            SchoolPhone = settings?.SchoolPhone ?? string.Empty,
            SchoolEmail = settings?.SchoolEmail ?? string.Empty,
            PrincipalName = settings?.PrincipalName ?? string.Empty,
            AcademicYearLabel = label,
            DefaultCity = settings?.DefaultCity ?? string.Empty,
            DefaultCountry = settings?.DefaultCountry ?? string.Empty,
            Language = settings?.Language ?? Domain.Enums.AppLanguage.Arabic,
            DefaultQiraAh = settings?.DefaultQiraAh ?? Domain.Enums.QiraAh.WarshAh,
            SetupCompleted = settings?.SetupCompleted ?? true,
            LogoPath = settings?.LogoPath,
            BackupFolder = settings?.BackupFolder ?? string.Empty
        });

        // Only active users are copied, in Id order.
        var activeUsers = await _db.Users
            .AsNoTracking()
            .Where(u => u.IsActive)
            .OrderBy(u => u.Id)
            .ToListAsync();

        var copy = new List<User>();
        foreach (var user in activeUsers)
        {
            // The copy keeps login name, password hash, display name and role, but drops the
            // teacher link and last login time, since no teacher records come across.
            copy.Add(new User
            {
                Username = user.Username,
                PasswordHash = user.PasswordHash,
                DisplayName = user.DisplayName,
                Role = user.Role,
                TeacherId = null,
                IsActive = true,
                LastLoginAt = null
            });
        }

        targetDb.Users.AddRange(copy);
        // A single SaveChangesAsync writes the settings and users together, in one EF Core
        // transaction.
        await targetDb.SaveChangesAsync();
    }
}
