/*
 * Filtered listing, nullable lookup, add, update and delete for memorization records, with
 * activeStudentsOnly defaulting to true, plus an aggregate summary.
 */
using Madrasati.Domain.Entities;

namespace Madrasati.Services.Memorization;

public interface IMemorizationService
{
    Task<IReadOnlyList<MemorizationRecord>> GetAllAsync(string? search = null, bool activeStudentsOnly = true);
    Task<MemorizationRecord?> GetByIdAsync(int id);
    Task<MemorizationRecord> AddAsync(MemorizationRecord record);
    Task<bool> UpdateAsync(MemorizationRecord record);
    Task<bool> DeleteAsync(int id);
    Task<MemorizationSummary> GetSummaryAsync();
}
