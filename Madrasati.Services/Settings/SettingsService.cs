using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Settings;

/// <summary>
/// The school's single settings row, created with its defaults the first time it is read.
/// </summary>
public class SettingsService : ISettingsService
{
    private readonly AppDbContext _db;

    public SettingsService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<AppSettings> GetAsync()
    {
        var settings = await _db.AppSettings.OrderBy(s => s.Id).FirstOrDefaultAsync();
        if (settings is not null)
        {
            // A row this context already tracks keeps its old values in a query; another
            // instance may have saved since, so the stored values are read again.
            await _db.Entry(settings).ReloadAsync();
            return settings;
        }

        settings = new AppSettings();
        _db.AppSettings.Add(settings);
        await _db.SaveChangesAsync();
        return settings;
    }

    public async Task SaveAsync(AppSettings settings)
    {
        // The caller may hand back the row read here or one read through another instance; the
        // values are copied onto the stored row either way.
        var current = await _db.AppSettings.OrderBy(s => s.Id).FirstOrDefaultAsync();
        if (current is null)
        {
            _db.AppSettings.Add(settings);
        }
        else if (!ReferenceEquals(current, settings))
        {
            settings.Id = current.Id;
            _db.Entry(current).CurrentValues.SetValues(settings);
        }

        await _db.SaveChangesAsync();
    }

    public async Task<bool> IsFirstRunAsync()
        => !await _db.AppSettings.AnyAsync(s => s.SetupCompleted);

    public async Task MarkSetupCompleteAsync()
    {
        var settings = await GetAsync();
        settings.SetupCompleted = true;
        await _db.SaveChangesAsync();
    }

    public async Task SetLanguageAsync(AppLanguage language)
    {
        var settings = await GetAsync();
        settings.Language = language;
        await _db.SaveChangesAsync();
    }

    public async Task SetDefaultQiraAhAsync(QiraAh qiraAh)
    {
        var settings = await GetAsync();
        settings.DefaultQiraAh = qiraAh;
        await _db.SaveChangesAsync();
    }
}
