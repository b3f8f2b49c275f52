/*
 * Produces an attendance report for a nullable classId and a from/to range, either as data or as a
 * PDF written to outputPath.
 */
namespace Madrasati.Services.Reports;

public interface IAttendanceReportService
{
    Task<AttendanceReportData> GetDataAsync(int? classId, DateTime from, DateTime to);
    Task GeneratePdfAsync(int? classId, DateTime from, DateTime to, string outputPath);
}
