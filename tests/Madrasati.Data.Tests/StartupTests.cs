using System.Runtime.CompilerServices;
using Madrasati.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.Data.Tests;

/// <summary>
/// The program's start: the active year's database in the app data folder is created, migrated
/// and repaired, then the caches are warmed up.
/// </summary>
public sealed class StartupTests
{
    /// <summary>
    /// The app data folder is LocalApplicationData/Madrasati, which on Linux follows
    /// XDG_DATA_HOME: the whole test run keeps it in a temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void MoveAppDataFolder()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("madrasati-data-appdata-").FullName);

    [Fact]
    public async Task Start_creates_migrates_and_repairs_the_active_year_database_then_warmup_reports_each_stage()
    {
        var appData = AcademicYearDatabaseManager.GetAppDataFolder();
        var dbPath = AcademicYearDatabaseManager.GetActiveDatabasePath(appData);
        var services = new ServiceCollection().AddDataLayer(dbPath).BuildServiceProvider();

        await services.MigrateDatabaseAsync();
        // A second start finds every migration and repair already done.
        await services.MigrateDatabaseAsync();

        Assert.True(File.Exists(dbPath));
        Assert.Equal(["Current"], AcademicYearDatabaseManager.GetAvailableYears(appData).Select(y => y.Label));
        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            Assert.False(db.Database.HasPendingModelChanges());
            Assert.Equal(114, await db.Surahs.CountAsync());
            Assert.Equal(10, await db.TajweedErrorTypes.CountAsync());
            Assert.Equal(0, await db.PaymentAllocations.CountAsync());
            var userColumns = await db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM pragma_table_info('Users')").ToListAsync();
            Assert.Contains("TeacherId", userColumns);
        }

        var keys = new List<string>();
        await services.WarmupCachesAsync(key => { keys.Add(key); return Task.CompletedTask; });
        Assert.Equal(["Splash_WarmupPeople", "Splash_WarmupClasses", "Splash_WarmupActivity", "Splash_WarmupFinance", "Splash_WarmupReady"], keys);
    }

    [Fact]
    public void Active_database_path_follows_the_active_year_file_and_the_older_flat_layout()
    {
        var folder = Directory.CreateTempSubdirectory("madrasati-years-").FullName;
        try
        {
            Assert.Equal(Path.Combine(folder, "madrasati.db"), AcademicYearDatabaseManager.GetActiveDatabasePath(folder));

            AcademicYearDatabaseManager.SetActiveYearLabel(folder, "2023/24");
            Assert.Equal("2023-2024", AcademicYearDatabaseManager.GetActiveYearLabel(folder));
            Assert.Equal(Path.Combine(folder, "Years", "2023_2024", "madrasati.db"), AcademicYearDatabaseManager.GetActiveDatabasePath(folder));

            // A year kept as a flat file is used while its year folder holds no database.
            var flat = Path.Combine(folder, "madrasati_2023_2024.db");
            File.WriteAllText(flat, string.Empty);
            Assert.Equal(flat, AcademicYearDatabaseManager.GetActiveDatabasePath(folder));

            AcademicYearDatabaseManager.SetActiveYearLabel(folder, "current");
            Assert.Equal(Path.Combine(folder, "madrasati.db"), AcademicYearDatabaseManager.GetActiveDatabasePath(folder));
            Assert.Equal("2099-2100", AcademicYearDatabaseManager.NormalizeLabel(" 2099-00 "));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
