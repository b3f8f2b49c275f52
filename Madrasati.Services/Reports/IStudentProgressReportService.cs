/*
 * Produces a student's progress report for a from/to range, either as data or as a PDF at
 * outputPath.
 */
namespace Madrasati.Services.Reports;

public interface IStudentProgressReportService
{
    Task<StudentProgressReportData> GetDataAsync(int studentId, DateTime from, DateTime to);
    Task GeneratePdfAsync(int studentId, DateTime from, DateTime to, string outputPath);
}
