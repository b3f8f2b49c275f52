namespace Madrasati.Services.Stats;

/// <summary>
/// The dashboard figures of one call; for a teacher they cover only their own classes.
/// </summary>
public sealed record DashboardStats(
    int Students,
    int Teachers,
    int Classes,
    int TodayAttendance,
    int ActiveEnrollments,
    int MarkedAttendanceToday,
    int HifzSessionsThisWeek,
    int PaymentsThisMonth,
    IReadOnlyList<DashboardTrendPoint> AttendanceTrend,
    IReadOnlyList<DashboardTrendPoint> HifzTrend,
    IReadOnlyList<DashboardBreakdownItem> AttendanceBreakdown,
    IReadOnlyList<DashboardBreakdownItem> StudentGenderBreakdown,
    IReadOnlyList<DashboardBreakdownItem> TopClasses,
    IReadOnlyList<DashboardInsightItem> WorkQueue,
    IReadOnlyList<DashboardInsightItem> AttentionItems,
    IReadOnlyList<DashboardInsightItem> RecentActivity);

/// <summary>
/// One card of the work queue, attention list or recent activity; Kind names its sort. The surah
/// fields are set only for hifz sessions.
/// </summary>
public sealed record DashboardInsightItem(
    string Kind,
    string Title,
    string Detail,
    string ValueText = "",
    DateTime? Timestamp = null,
    int? SurahNumber = null,
    int? FromAyah = null,
    int? ToAyah = null,
    string? SurahName = null);

public sealed record DashboardTrendPoint(string Label, int Value);

public sealed record DashboardBreakdownItem(string Label, int Value);
