using System.Runtime.CompilerServices;
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Services.Classes;
using Madrasati.Services.Security;
using Madrasati.Services.Students;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.Services.Tests;

/// <summary>
/// The services joined as the program joins them, on a new database file, with the signed-in
/// user set in ICurrentUserContext.
/// </summary>
internal sealed class ServiceHost : IAsyncDisposable
{
    private readonly string _folder;

    private ServiceHost(ServiceProvider services, string folder)
    {
        Services = services;
        _folder = folder;
    }

    public ServiceProvider Services { get; }

    /// <summary>
    /// The program's data folder is LocalApplicationData/Madrasati, which on Linux follows
    /// XDG_DATA_HOME: the whole test run keeps it in a temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void MoveAppDataFolder()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("madrasati-appdata-").FullName);

    /// <summary>
    /// A null path puts the database in a folder of its own, removed on dispose; without migrate
    /// the database has no tables.
    /// </summary>
    public static async Task<ServiceHost> StartAsync(string? dbPath = null, bool migrate = true)
    {
        var folder = dbPath is null ? Directory.CreateTempSubdirectory("madrasati-services-").FullName : string.Empty;
        var services = new ServiceCollection()
            .AddDataLayer(dbPath ?? Path.Combine(folder, "madrasati.db"))
            .AddServices()
            .BuildServiceProvider();
        if (migrate)
            await services.MigrateDatabaseAsync();
        return new ServiceHost(services, folder);
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public User SignIn(UserRole role, int? teacherId = null, string username = "admin")
        => Get<ICurrentUserContext>().User = new User { Username = username, Role = role, TeacherId = teacherId, IsActive = true };

    public Task<Student> AddStudentAsync(string firstName, string lastName = "Test", Gender gender = Gender.Male)
        => Get<IStudentService>().AddAsync(new Student
        {
            FirstName = firstName, LastName = lastName, Gender = gender, ParentPhone = "0550000000",
            DateOfBirth = new DateTime(2014, 3, 1), EnrollmentDate = DateTime.UtcNow
        });

    public async Task<SchoolClass> AddClassAsync(string name, int? teacherId = null, params Student[] students)
    {
        var classes = Get<IClassService>();
        var schoolClass = await classes.AddAsync(new SchoolClass { Name = name, Level = "1", TeacherId = teacherId });
        foreach (var student in students)
            Assert.True(await classes.EnrollStudentAsync(schoolClass.Id, student.Id));
        return schoolClass;
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        if (_folder.Length > 0)
            Directory.Delete(_folder, true);
    }
}
