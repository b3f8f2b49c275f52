/*
 * Loads and saves AppSettings, reports and marks completion of first-run setup, and offers direct
 * setters for language and default QiraAh.
 */
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;

namespace Madrasati.Services.Settings;

public interface ISettingsService
{
    Task<AppSettings> GetAsync();
    Task SaveAsync(AppSettings settings);
    Task<bool> IsFirstRunAsync();
    Task MarkSetupCompleteAsync();
    Task SetLanguageAsync(AppLanguage language);
    Task SetDefaultQiraAhAsync(QiraAh qiraAh);
}
