/*
 * Lists academic years, exposes the current year's label, and creates or switches years by label.
 */
namespace Madrasati.Services.AcademicYears;

public interface IAcademicYearService
{
    string CurrentYearLabel { get; }
    IReadOnlyList<AcademicYearInfo> GetYears();
    Task<AcademicYearOperationResult> CreateYearAsync(string label);
    AcademicYearOperationResult SwitchYear(string label);
}
