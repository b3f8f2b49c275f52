/*
 * Builds the data layer on a temporary SQLite file with one shared access state, seeds a user and
 * a student while writable, then switches the state to read-only. Each refused attempt runs in its
 * own scope, and saving throws LicenseReadOnlyException carrying the state's reason, whether the
 * change adds, edits or removes a row. A change to LastLoginAt alone is saved. A null reason gives
 * a fixed message, and switching the state back to writable lets a save through.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.Data.Tests;

public sealed class ReadOnlyLicenceTests : IDisposable
{
    /// <summary>
    /// The assertions compare the exception message to this exact string, so the refusal carries
    /// the state's reason unchanged.
    /// </summary>
    private const string Reason = "The licence expired on 2030-01-01.";

    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("madrasati-readonly-");

    public void Dispose() => _folder.Delete(recursive: true);

    [Fact]
    public async Task A_read_only_licence_refuses_every_write_but_a_users_last_login_with_its_reason()
    {
        // The same instance is registered as the ILicenseAccessState singleton, so later Update
        // calls change what every scope's context sees without rebuilding the provider.
        var state = new LicenseAccessState();
        var services = new ServiceCollection()
            .AddSingleton<ILicenseAccessState>(state)
            .AddDataLayer(Path.Combine(_folder.FullName, "madrasati.db"))
            .BuildServiceProvider();
        await services.MigrateDatabaseAsync();
        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Seeded while still writable; "Sara" and the single student "Omar" are what the later
            // checks expect to find unchanged.
            db.AddRange(new User { Username = "sara", PasswordHash = "x", DisplayName = "Sara" }, new Student { FirstName = "Omar" });
            await db.SaveChangesAsync();
        }

        state.Update(true, Reason);

        // The scope is disposed after the throw, so the refused changes that are still pending
        // never reach a later context.
        async Task<LicenseReadOnlyException> RefusedAsync(Func<AppDbContext, Task> change)
        {
            using var scope = services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            await change(db);
            return await Assert.ThrowsAsync<LicenseReadOnlyException>(() => db.SaveChangesAsync());
        }

        Assert.Equal(Reason, (await RefusedAsync(db => { db.Students.Add(new Student { FirstName = "New" }); return Task.CompletedTask; })).Message);
        Assert.Equal(Reason, (await RefusedAsync(async db => (await db.Students.SingleAsync()).FirstName = "Renamed")).Message);
        Assert.Equal(Reason, (await RefusedAsync(async db => db.Students.Remove(await db.Students.SingleAsync()))).Message);
        // LastLoginAt together with another change is still refused, unlike the change to
        // LastLoginAt alone that is saved below.
        Assert.Equal(Reason, (await RefusedAsync(async db =>
        {
            var user = await db.Users.SingleAsync();
            user.LastLoginAt = DateTime.UtcNow;
            user.DisplayName = "Changed";
        })).Message);

        var signedIn = new DateTime(2030, 2, 1, 8, 0, 0);
        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            (await db.Users.SingleAsync()).LastLoginAt = signedIn;
            await db.SaveChangesAsync();
        }

        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var user = await db.Users.SingleAsync();
            // The new login time is stored, the display name is still the seeded one and only
            // "Omar" exists, so none of the refused changes got in.
            Assert.Equal((signedIn, "Sara"), (user.LastLoginAt, user.DisplayName));
            Assert.NotNull(user.UpdatedAt);
            Assert.Equal(["Omar"], await db.Students.Select(s => s.FirstName).ToListAsync());
        }

        // A state with no reason falls back to the fixed message; once writable, writes go through.
        state.Update(true, null);
        Assert.Equal("License has expired. Read-only mode is enabled.",
            (await RefusedAsync(db => { db.Students.Add(new Student { FirstName = "New" }); return Task.CompletedTask; })).Message);
        state.Update(false, null);
        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.Students.Add(new Student { FirstName = "New" });
            // The synchronous SaveChanges must report exactly one row written once the state is
            // writable.
            Assert.Equal(1, db.SaveChanges());
        }
    }
}
