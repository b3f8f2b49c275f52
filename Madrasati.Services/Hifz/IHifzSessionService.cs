/*
 * Stores hifz sessions with filtered listing, nullable lookup, add, update and delete, and
 * supplies the tajweed error types, tajweed error statistics and an overall session summary.
 */
using Madrasati.Domain.Entities;

namespace Madrasati.Services.Hifz;

public interface IHifzSessionService
{
    Task<IReadOnlyList<HifzSession>> GetRecentAsync(string? search = null, bool activeStudentsOnly = true);
    Task<IReadOnlyList<TajweedErrorType>> GetErrorTypesAsync();
    Task<IReadOnlyList<TajweedErrorStat>> GetTajweedErrorStatsAsync();
    Task<HifzSession?> GetByIdAsync(int id);
    Task<HifzSession> AddAsync(HifzSession session);
    Task<bool> UpdateAsync(HifzSession session);
    Task<bool> DeleteAsync(int id);
    Task<HifzSessionSummary> GetSummaryAsync();
}
