/*
 * Exercises the jobs that keep files in the program's data folder: academic-year databases, the
 * rollback of a year whose copy fails, and audit lines read back from the Serilog file sink. Each
 * test starts a ServiceHost on a database, signs in a role and drives the services. It then checks
 * the returned data or which files exist. Every test resolves paths against the same AppData
 * folder, so their expectations about which database is active depend on the same location.
 */
using Madrasati.Data;
using Madrasati.Domain.Enums;
using Madrasati.Services.AcademicYears;
using Madrasati.Services.Attendance;
using Madrasati.Services.Audit;
using Madrasati.Services.Auth;
using Madrasati.Services.Settings;
using Madrasati.Services.Students;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Madrasati.Services.Tests;

/// <summary>
/// Jobs that live in the program's data folder, which the test run keeps in a temporary folder.
/// </summary>
public sealed class AppDataFolderTests
{
    /// <summary>
    /// Resolved once, when the class is first used; the active-path and existing-path checks below
    /// are made against this same folder.
    /// </summary>
    private static readonly string AppData = AcademicYearDatabaseManager.GetAppDataFolder();

    [Fact]
    public async Task A_new_academic_year_gets_its_own_database_with_settings_and_users_then_years_are_listed_and_switched()
    {
        // The host runs on madrasati.db in the data folder, which the last assertion expects to be
        // active again after switching back to "Current".
        await using var host = await ServiceHost.StartAsync(Path.Combine(AppData, "madrasati.db"));
        await host.Get<IAuthService>().CreateUserAsync("sara", "pass", "Sara", UserRole.Admin);
        var settings = await host.Get<ISettingsService>().GetAsync();
        settings.SchoolName = "Dar Al-Quran";
        await host.Get<ISettingsService>().SaveAsync(settings);
        host.SignIn(UserRole.Admin);
        await host.AddStudentAsync("Omar");
        var years = host.Get<IAcademicYearService>();

        // "2030" is accepted and becomes current under the label "2030-2031", so a single year is
        // widened to a two-year span; "2030/31" is then refused while that year exists.
        var created = await years.CreateYearAsync("2030");
        Assert.True(created.Success, created.Message);
        Assert.False((await years.CreateYearAsync("2030/31")).Success);
        Assert.Equal("2030-2031", years.CurrentYearLabel);
        var listed = years.GetYears();
        // The database the test started on is listed under the label "Current" beside the new
        // year; Order makes the check independent of listing order.
        Assert.Equal(["2030-2031", "Current"], listed.Select(y => y.Label).Order());
        Assert.True(listed.Single(y => y.Label == "2030-2031").IsActive);

        // A second host opened directly on the new year's file shows what the copy carried over:
        // the settings, with the year's own label, and the users, but no students.
        await using (var year = await ServiceHost.StartAsync(listed.Single(y => y.Label == "2030-2031").Path))
        {
            var copied = await year.Get<ISettingsService>().GetAsync();
            Assert.Equal(("Dar Al-Quran", "2030-2031"), (copied.SchoolName, copied.AcademicYearLabel));
            Assert.NotNull(await year.Get<IAuthService>().LoginAsync("sara", "pass"));
            Assert.Empty(await year.Get<AppDbContext>().Students.ToListAsync());
        }

        // An unknown label fails; switching to "Current" makes madrasati.db the active path again.
        Assert.False(years.SwitchYear("1999").Success);
        Assert.True(years.SwitchYear("Current").Success);
        Assert.Equal(Path.Combine(AppData, "madrasati.db"), AcademicYearDatabaseManager.GetActiveDatabasePath(AppData));
    }

    [Fact]
    public async Task A_year_whose_copy_fails_leaves_no_database_behind()
    {
        // The running year's database has no tables, so the copy fails once the new year is made.
        await using var host = await ServiceHost.StartAsync(migrate: false);
        host.SignIn(UserRole.Admin);
        // With no tables to copy from, creation throws SqliteException; the null lookup then
        // proves no "2040" database file was left.
        await Assert.ThrowsAsync<SqliteException>(() => host.Get<IAcademicYearService>().CreateYearAsync("2040"));
        Assert.Null(AcademicYearDatabaseManager.GetExistingDatabasePath(AppData, "2040"));
    }

    [Fact]
    public async Task The_audit_lines_the_services_write_are_read_back_and_filtered()
    {
        // The program's file log: LocalApplicationData/Madrasati/logs/app-<day>.log.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(AppData, "logs", "app-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        await using var host = await ServiceHost.StartAsync();
        int studentId;
        try
        {
            // Two users in different roles act, so entries can be told apart by user, role and
            // action.
            host.SignIn(UserRole.Admin, username: "auditor");
            var omar = await host.AddStudentAsync("Omar");
            var schoolClass = await host.AddClassAsync("Al-Fatiha", null, omar);
            await host.Get<IAttendanceService>().SaveAsync(schoolClass.Id, DateTime.Today, [new AttendanceEntry(omar, AttendanceStatus.Present)]);
            host.SignIn(UserRole.Receptionist, username: "desk");
            await host.Get<IStudentService>().SetActiveAsync(omar.Id, false);
            studentId = omar.Id;
        }
        finally
        {
            // Closing in finally writes the entries to disk before they are read, and leaves no
            // open global logger if a step throws.
            await Log.CloseAndFlushAsync();
        }

        var audit = host.Get<IAuditLogService>();
        var byAuditor = await audit.GetEntriesAsync("auditor", null, null, null);
        Assert.Equal(["AttendanceSaved", "StudentAdded"], byAuditor.Select(e => e.Action).Order());
        Assert.All(byAuditor, e => Assert.Equal("Admin", e.Role));

        // "DESK" still finds the lines of "desk", so the user filter ignores case; the text filter
        // and a from/to of today leave only the deactivation.
        var deactivated = Assert.Single(await audit.GetEntriesAsync("DESK", "deactivated", DateTime.Today, DateTime.Today));
        Assert.Equal(("desk", "Receptionist"), (deactivated.User, deactivated.Role));
        Assert.Contains($"StudentId={studentId}", deactivated.Details);
        Assert.Equal(DateTime.Today, deactivated.Timestamp.Date);
        // A start date of tomorrow returns nothing, so the start bound excludes the earlier
        // entries of today.
        Assert.Empty(await audit.GetEntriesAsync("auditor", null, DateTime.Today.AddDays(1), null));
    }
}
