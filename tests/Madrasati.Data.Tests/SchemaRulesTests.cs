/*
 * Tests MigrateDatabaseAsync on database files made to look older. One test migrates only up to a
 * named migration and fills the tables with raw SQL. The other migrates fully, then drops a column
 * and a table and recreates Users without TeacherId. Each test then runs MigrateDatabaseAsync and
 * checks the schema and that the rows are kept. xUnit makes a new instance for each test, so each
 * test gets its own temporary folder and provider.
 */
using Madrasati.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.Data.Tests;

/// <summary>
/// MigrateDatabaseAsync on files that an older version left: the migrations bring them up to the
/// model, and the repairs add what a file still lacks afterwards.
/// </summary>
public sealed class SchemaRulesTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("madrasati-schema-");
    private readonly ServiceProvider _services;

    public SchemaRulesTests()
        => _services = new ServiceCollection().AddDataLayer(Path.Combine(_folder.FullName, "madrasati.db")).BuildServiceProvider();

    public void Dispose() => _folder.Delete(recursive: true);

    /// <summary>
    /// Each call opens a new scope, so the returned context shares no tracked entities with earlier
    /// ones.
    /// </summary>
    private AppDbContext NewContext() => _services.CreateScope().ServiceProvider.GetRequiredService<AppDbContext>();

    private Task<List<string>> NamesAsync(AppDbContext db, string sql) => db.Database.SqlQueryRaw<string>(sql).ToListAsync();

    [Fact]
    public async Task Strict_tables_are_asked_for_on_a_fresh_context_whose_connection_is_closed()
    {
        // Passes only if EnsureStrictTablesIfSupportedAsync throws nothing on a context that has
        // not opened its connection.
        using var db = NewContext();
        await db.EnsureStrictTablesIfSupportedAsync();
    }

    [Fact]
    public async Task A_database_from_before_the_finance_tables_is_migrated_to_the_whole_model_keeping_its_rows()
    {
        using (var old = NewContext())
        {
            // Applies migrations only up to and including the named one, so the raw inserts below
            // use the columns the tables had at that point and the later migrations stay pending.
            await old.GetService<IMigrator>().MigrateAsync("20260505100039_AddTajweedErrors");
            await old.Database.ExecuteSqlRawAsync(
                "INSERT INTO Users (Username, PasswordHash, DisplayName, Role, IsActive, CreatedAt) VALUES ('sara', 'x', 'Sara', 1, 1, '2026-05-06');" +
                "INSERT INTO AppSettings (SchoolName, SchoolNameAr, Language, DefaultQiraAh, SetupCompleted, CreatedAt) VALUES ('Dar', 'دار', 0, 0, 1, '2026-05-06');");
        }

        await _services.MigrateDatabaseAsync();

        using var db = NewContext();
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        // No pending migration and no model difference mean the old file now matches the whole
        // current model.
        Assert.False(db.Database.HasPendingModelChanges());
        var user = await db.Users.SingleAsync();
        Assert.Equal(("sara", null), (user.Username, user.TeacherId));
        var settings = await db.AppSettings.SingleAsync();
        // The settings row from before DefaultCity existed reads it as an empty string.
        Assert.Equal(("Dar", string.Empty), (settings.SchoolName, settings.DefaultCity));
        Assert.Equal(0, await db.Payments.CountAsync());
    }

    [Fact]
    public async Task Repairs_add_the_columns_tables_and_teacher_link_that_a_migrated_file_lacks()
    {
        // Migrated fully first, so on the second run no migration is left and only the repairs can
        // bring back what the SQL below removes.
        await _services.MigrateDatabaseAsync();
        using (var old = NewContext())
        {
            // An older layout: settings without DefaultCity, no allocations table, and accounts
            // from before teachers could sign in.
            await old.Database.ExecuteSqlRawAsync(
                "INSERT INTO AppSettings (SchoolName, SchoolNameAr, Language, DefaultQiraAh, SetupCompleted, CreatedAt, BackupFolder, SchoolAddress, SchoolPhone, SchoolEmail, PrincipalName, AcademicYearLabel, DefaultCity, DefaultCountry) " +
                "VALUES ('Dar', 'دار', 0, 0, 1, '2026-05-06', '', '', '', '', '', '', 'Oran', '');" +
                "ALTER TABLE AppSettings DROP COLUMN DefaultCity;" +
                "DROP TABLE PaymentAllocations;" +
                "DROP TABLE Users;" +
                "CREATE TABLE Users (Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Username TEXT NOT NULL, PasswordHash TEXT NOT NULL, DisplayName TEXT NOT NULL, " +
                "Role INTEGER NOT NULL, IsActive INTEGER NOT NULL, LastLoginAt TEXT NULL, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NULL);" +
                "INSERT INTO Users (Username, PasswordHash, DisplayName, Role, IsActive, CreatedAt) VALUES ('sara', 'x', 'Sara', 1, 1, '2026-05-06');" +
                "INSERT INTO Teachers (FirstName, LastName, Gender, Phone, Email, Specialization, JoinDate, IsActive, Notes, CreatedAt) VALUES ('Ali', 'T', 0, '', '', '', '2026-01-01', 1, '', '2026-01-01');");
        }

        await _services.MigrateDatabaseAsync();

        using var db = NewContext();
        Assert.Equal(string.Empty, (await db.AppSettings.SingleAsync()).DefaultCity);
        // The allocations table is detected by one of its indexes, and the added teacher link by
        // the index on Users.TeacherId.
        Assert.Contains("IX_PaymentAllocations_StudentChargeId", await NamesAsync(db, "SELECT name AS Value FROM pragma_index_list('PaymentAllocations')"));
        Assert.Contains("IX_Users_TeacherId", await NamesAsync(db, "SELECT name AS Value FROM pragma_index_list('Users')"));
        var user = await db.Users.SingleAsync();
        // The recreated Users row had no TeacherId column, so the added column starts out null.
        Assert.Null(user.TeacherId);

        // The added link follows the teacher: deleting the teacher clears it.
        user.TeacherId = (await db.Teachers.SingleAsync()).Id;
        await db.SaveChangesAsync();
        // ExecuteDeleteAsync deletes in the database without loading the teacher, so the cleared
        // link read back below must come from the database's own foreign key rule, not from
        // tracked entities.
        await db.Teachers.ExecuteDeleteAsync();
        Assert.Null(await db.Users.Select(u => u.TeacherId).SingleAsync());
    }
}
