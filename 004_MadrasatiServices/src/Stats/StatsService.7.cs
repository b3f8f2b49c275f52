using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Stats;

public partial class StatsService : IStatsService
{
    public async Task<DashboardStats> GetDashboardStatsAsync()
    {
        var today = DateTime.Today;
        // The exclusive upper bound catches records stamped at any time during today, not just
        // midnight.
        var tomorrow = today.AddDays(1);
        // With the exclusive upper bound tomorrow, this gives seven days including today: if today
        // is the 10th, the range is the 4th through the 10th.
        var weekStart = today.AddDays(-6);
        // The month range is half-open: on 15 March it runs from 1 March up to, but not including,
        // 1 April.
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var nextMonth = monthStart.AddMonths(1);
        // This is true only for admins. The teacher branch always passes false instead of this
        // value.
        var isTeacherView = _user.IsAdmin || _user.User?.Role == UserRole.Admin;

        // Any user with a TeacherId takes this scoped branch, even an admin, so their figures
        // cover only their own active classes and pupils.
        if (_user.TeacherId is int teacherId)
        {
            // If the teacher has no active classes, this list is empty and every Contains filter
            // below matches nothing, so all counts are zero.
            var teacherClassIds = await _db.Classes
                .Where(c => c.IsActive && c.TeacherId == teacherId)
                .Select(c => c.Id)
                .ToListAsync();

            // Distinct is needed because a pupil enrolled in two of the teacher's classes would
            // otherwise be counted twice.
            var teacherStudentIds = await _db.ClassEnrollments
                .Where(e => e.IsActive && teacherClassIds.Contains(e.SchoolClassId))
                .Select(e => e.StudentId)
                .Distinct()
                .ToListAsync();

            // Pupils are filtered again on IsActive, so an inactive pupil with an active
            // enrollment is left out.
            var teacherStudentsCount = await _db.Students
                .CountAsync(s => s.IsActive && teacherStudentIds.Contains(s.Id));

            var presentToday = await _attendance.GetPresentTodayCountAsync();

            // This counts enrollment rows, not pupils, so it can exceed teacherStudentsCount.
            var enrollmentsCount = await _db.ClassEnrollments
                .CountAsync(e => e.IsActive && teacherClassIds.Contains(e.SchoolClassId));

            // Records with status None are left out of the count.
            var attendanceQueue = await _db.AttendanceRecords
                .CountAsync(a => a.Date >= today && a.Date < tomorrow
                                 && a.Status != AttendanceStatus.None
                                 && teacherClassIds.Contains(a.SchoolClassId));

            var hifzQueue = await _db.HifzSessions
                .CountAsync(h => h.SessionDate >= weekStart && h.SessionDate < tomorrow
                                 && teacherStudentIds.Contains(h.StudentId));

            var paymentsQueue = await _db.Payments
                .CountAsync(p => p.PaidAt >= monthStart && p.PaidAt < nextMonth
                                 && teacherStudentIds.Contains(p.StudentId));

            var attendanceTrend = await BuildAttendanceTrendAsync(weekStart, tomorrow, teacherClassIds);
            var hifzTrend = await BuildHifzTrendAsync(weekStart, tomorrow, teacherStudentIds);
            var attendanceBreakdown = await BuildAttendanceBreakdownAsync(today, tomorrow, teacherClassIds);
            var genderBreakdown = await BuildGenderBreakdownAsync(teacherStudentIds);
            var topClasses = await BuildTopClassesAsync(teacherClassIds);
            var workQueue = await BuildWorkQueueAsync(today, tomorrow, teacherClassIds, teacherStudentIds, false);
            // Attention items look back 30 days, while recent activity looks back 14.
            var attentionItems = await BuildAttentionItemsAsync(today.AddDays(-30), tomorrow, teacherClassIds, teacherStudentIds, false);
            var recentActivity = await BuildRecentActivityAsync(today.AddDays(-14), teacherClassIds, teacherStudentIds, false);

            // The teacher count is fixed at 1, meaning the viewer themselves.
            return new DashboardStats(
                teacherStudentsCount,
                1,
                teacherClassIds.Count,
                presentToday,
                enrollmentsCount,
                attendanceQueue,
                hifzQueue,
                paymentsQueue,
                attendanceTrend,
                hifzTrend,
                attendanceBreakdown,
                genderBreakdown,
                topClasses,
                workQueue,
                attentionItems,
                recentActivity);
        }

        var studentsCount = await _db.Students.CountAsync(s => s.IsActive);
        var teachersCount = await _db.Teachers.CountAsync(t => t.IsActive);
        var classesCount = await _db.Classes.CountAsync(c => c.IsActive);
        var adminPresentToday = await _attendance.GetPresentTodayCountAsync();

        var adminEnrollments = await _db.ClassEnrollments.CountAsync(e => e.IsActive);
        var adminAttendanceQueue = await _db.AttendanceRecords
            .CountAsync(a => a.Date >= today && a.Date < tomorrow && a.Status != AttendanceStatus.None);
        var adminHifzQueue = await _db.HifzSessions.CountAsync(h => h.SessionDate >= weekStart && h.SessionDate < tomorrow);
        var adminPaymentsQueue = await _db.Payments.CountAsync(p => p.PaidAt >= monthStart && p.PaidAt < nextMonth);

        // Passing null means no class or pupil filter, so these figures are school-wide.
        var adminAttendanceTrend = await BuildAttendanceTrendAsync(weekStart, tomorrow, null);
        var adminHifzTrend = await BuildHifzTrendAsync(weekStart, tomorrow, null);
        var adminAttendanceBreakdown = await BuildAttendanceBreakdownAsync(today, tomorrow, null);
        var adminGenderBreakdown = await BuildGenderBreakdownAsync(null);
        var adminTopClasses = await BuildTopClassesAsync(null);
        var adminWorkQueue = await BuildWorkQueueAsync(today, tomorrow, null, null, isTeacherView);
        var adminAttentionItems = await BuildAttentionItemsAsync(today.AddDays(-30), tomorrow, null, null, isTeacherView);
        var adminRecentActivity = await BuildRecentActivityAsync(today.AddDays(-14), null, null, isTeacherView);

        return new DashboardStats(
            studentsCount,
            teachersCount,
            classesCount,
            adminPresentToday,
            adminEnrollments,
            adminAttendanceQueue,
            adminHifzQueue,
            adminPaymentsQueue,
            adminAttendanceTrend,
            adminHifzTrend,
            adminAttendanceBreakdown,
            adminGenderBreakdown,
            adminTopClasses,
            adminWorkQueue,
            adminAttentionItems,
            adminRecentActivity);
    }
}
