using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;

namespace Madrasati.Services.Reports;

/// <summary>
/// Input for an attendance report: the class, the period, the status totals and the records.
/// </summary>
public record AttendanceReportData(
    AppSettings Settings,
    SchoolClass SchoolClass,
    DateTime From,
    DateTime To,
    int Present,
    int Absent,
    int Late,
    int Excused,
    IReadOnlyList<AttendanceRecord> Records);
