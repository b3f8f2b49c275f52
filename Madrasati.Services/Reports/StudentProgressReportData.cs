using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Madrasati.Domain.Entities;

namespace Madrasati.Services.Reports;

/// <summary>
/// Immutable data record holding a full student progress snapshot for a report.
/// </summary>
public record StudentProgressReportData(
    AppSettings Settings,
    Student Student,
    DateTime From,
    DateTime To,
    IReadOnlyList<MemorizationRecord> MemorizationRecords,
    IReadOnlyList<HifzSession> RecentSessions,
    IReadOnlyList<StudentTajweedPattern> TajweedPatterns,
    IReadOnlyList<AttendanceRecord> AttendanceRecords);

/// <summary>Aggregate count of tajweed mistakes by rule.</summary>
public record StudentTajweedPattern(
    string NameArabic, string NameEnglish, string NameFrench,
    int Count,
    double Percentage);
