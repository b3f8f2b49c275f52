/*
 * Reads surahs through the injected database context: either the whole table sorted by number, or
 * one surah looked up by its number.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Quran;

/// <summary>Read-only access to the surah reference table.</summary>
public class QuranReferenceService : IQuranReferenceService
{
    private readonly AppDbContext _db;
    public QuranReferenceService(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<Surah>> GetSurahsAsync() =>
        await _db.Surahs.OrderBy(s => s.Number).ToListAsync();

    /// <summary>
    /// Yields null when no surah has that number.
    /// </summary>
    public Task<Surah?> GetSurahAsync(int number) =>
        _db.Surahs.FirstOrDefaultAsync(s => s.Number == number);
}
