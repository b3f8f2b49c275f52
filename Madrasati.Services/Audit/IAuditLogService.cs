/*
 * Queries audit log entries by nullable user, action and date range filters, with take defaulting
 * to 500.
 */
namespace Madrasati.Services.Audit;

public interface IAuditLogService
{
    Task<IReadOnlyList<AuditLogEntry>> GetEntriesAsync(
        string? user,
        string? action,
        DateTime? from,
        DateTime? to,
        int take = 500);
}
