using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.Data.Tests;

public sealed class DevelopmentSampleDataTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("madrasati-sample-");

    public void Dispose() => _folder.Delete(recursive: true);

    /// <summary>
    /// Students, teachers, classes, enrolments, memorization records, sessions, attendance,
    /// payments and active users.
    /// </summary>
    private static async Task<int[]> TotalsAsync(AppDbContext db) =>
    [
        await db.Students.CountAsync(), await db.Teachers.CountAsync(), await db.Classes.CountAsync(),
        await db.ClassEnrollments.CountAsync(), await db.MemorizationRecords.CountAsync(), await db.HifzSessions.CountAsync(),
        await db.AttendanceRecords.CountAsync(), await db.Payments.CountAsync(), await db.Users.CountAsync(u => u.IsActive),
    ];

    [Fact]
    public async Task Sample_data_tops_the_school_up_to_the_compact_totals_again_on_a_rerun_and_cleanup_removes_only_it()
    {
        var services = new ServiceCollection().AddDataLayer(Path.Combine(_folder.FullName, "madrasati.db")).BuildServiceProvider();
        await services.MigrateDatabaseAsync();
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // The large top-up (200 students, 100 teachers, 50 classes) is trimmed by the compact step
        // to 20 students, 5 teachers and 5 classes of 8, 10, 12, 7 and 15 members; the activity
        // covers those 20 students, and the nine dev accounts are active.
        int[] expected = [20, 5, 5, 52, 70, 60, 80, 32, 9];
        await db.SeedDevelopmentSampleDataAsync();
        Assert.Equal(expected, await TotalsAsync(db));
        await db.SeedDevelopmentSampleDataAsync();
        Assert.Equal(expected, await TotalsAsync(db));

        var teacherIds = await db.Teachers.Select(t => (int?)t.Id).OrderBy(id => id).ToListAsync();
        Assert.Equal(teacherIds, await db.Users.Where(u => u.Username.StartsWith("teacher")).OrderBy(u => u.Username).Select(u => u.TeacherId).ToListAsync());
        var teacher1 = await db.Users.SingleAsync(u => u.Username == "teacher1");
        Assert.Equal(UserRole.Teacher, teacher1.Role);
        Assert.True(PasswordHasher.Verify(DataExtensions.DevTestPassword, teacher1.PasswordHash));

        // The school's own rows: kept by the cleanup, which only clears their links to removed
        // teachers.
        var own = new Student { FirstName = "Omar", LastName = "Own", ParentPhone = "0550000000" };
        var ownClass = new SchoolClass { Name = "Own class", TeacherId = teacherIds[0] };
        db.AddRange(own, ownClass, new User { Username = "owner", PasswordHash = "x", Role = UserRole.Admin });
        await db.SaveChangesAsync();
        db.AddRange(
            new ClassEnrollment { StudentId = own.Id, SchoolClassId = ownClass.Id },
            new HifzSession { StudentId = own.Id, TeacherId = teacherIds[1], SurahNumber = 1, SurahName = "Al-Fatihah", ToAyah = 7 });
        await db.SaveChangesAsync();

        await db.CleanupTestDataAsync();
        db.ChangeTracker.Clear();

        int[] ownRowsOnly = [1, 0, 1, 1, 0, 1, 0, 0, 1];
        Assert.Equal(ownRowsOnly, await TotalsAsync(db));
        Assert.Null((await db.Classes.SingleAsync()).TeacherId);
        Assert.Null((await db.HifzSessions.SingleAsync()).TeacherId);
        // The dev accounts are turned off, not deleted.
        Assert.Equal(10, await db.Users.CountAsync());
        Assert.Equal("owner", (await db.Users.SingleAsync(u => u.IsActive)).Username);
    }
}
