/*
 * Defines the certificate kinds and a generator that writes one student's certificate PDF with an
 * issue date, achievement text and nullable teacher name.
 */
namespace Madrasati.Services.Reports;

public enum CertificateKind
{
    SurahCompletion,
    JuzCompletion,
    TajweedLevel,
    HadithBook,
    IslamicScienceText
}

public interface ICertificateService
{
    Task GeneratePdfAsync(
        int studentId,
        CertificateKind kind,
        DateTime issueDate,
        string achievement,
        string? teacherName,
        string outputPath);
}
