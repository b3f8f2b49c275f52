/*
 * Reads and saves attendance entries for one class on one date, summarises that class and date,
 * and returns a present-today count that takes no class or date.
 */
namespace Madrasati.Services.Attendance;

public interface IAttendanceService
{
    Task<IReadOnlyList<AttendanceEntry>> GetForClassDateAsync(int classId, DateTime date);
    Task<int> SaveAsync(int classId, DateTime date, IReadOnlyList<AttendanceEntry> entries);
    Task<AttendanceSummary> GetSummaryAsync(int classId, DateTime date);
    Task<int> GetPresentTodayCountAsync();
}
