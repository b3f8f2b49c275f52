/*
 * Reads surahs: the full list, or one by number as a nullable result.
 */
using Madrasati.Domain.Entities;

namespace Madrasati.Services.Quran;

public interface IQuranReferenceService
{
    Task<IReadOnlyList<Surah>> GetSurahsAsync();
    Task<Surah?> GetSurahAsync(int number);
}
