/*
 * Builds a small school through the services and checks the dashboard that IStatsService computes:
 * seven-day trends, breakdowns, top classes, the work queue, alerts and recent activity. The test
 * then signs in as the teacher of one class and checks that the dashboard narrows to that class's
 * student. Three students, two classes, two days of attendance, one hifz session and one payment
 * set up the expected counts below. One student is edited in the database to be old, in no class
 * and without a parent phone.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Services.Attendance;
using Madrasati.Services.Finance;
using Madrasati.Services.Hifz;
using Madrasati.Services.Stats;
using Madrasati.Services.Teachers;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Tests;

/// <summary>
/// The dashboard's trends, breakdowns, work queue, alerts and recent activity, from data the test
/// enters through the services.
/// </summary>
public sealed class DashboardTests
{
    [Fact]
    public async Task The_dashboard_shows_trends_breakdowns_alerts_and_activity_and_a_teacher_only_their_classes()
    {
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        // This teacher owns the "Own" class; the test later signs in as this teacher.
        var teacher = await host.Get<ITeacherService>().AddAsync(new Teacher { FirstName = "Bilal" });
        var omar = await host.AddStudentAsync("Omar");
        var amina = await host.AddStudentAsync("Amina", gender: Gender.Female);
        var lone = await host.AddStudentAsync("Lone");
        var db = host.Get<AppDbContext>();
        // Lone is edited directly: an empty parent phone gives a MissingParentPhone alert, and a
        // creation date 20 days back keeps him out of recent students.
        var stored = await db.Students.SingleAsync(s => s.Id == lone.Id);
        (stored.ParentPhone, stored.CreatedAt) = ("", DateTime.UtcNow.AddDays(-20));
        await db.SaveChangesAsync();
        var own = await host.AddClassAsync("Own", teacher.Id, omar);
        var other = await host.AddClassAsync("Other", null, amina);
        var attendance = host.Get<IAttendanceService>();
        var today = DateTime.Today;
        // Two days in two classes. Only today's Present counts in the trend: yesterday's Absent
        // and Late leave its value at 0. The breakdown shows only today's Present and Absent.
        await attendance.SaveAsync(own.Id, today, [new AttendanceEntry(omar, AttendanceStatus.Present)]);
        await attendance.SaveAsync(own.Id, today.AddDays(-1), [new AttendanceEntry(omar, AttendanceStatus.Absent)]);
        await attendance.SaveAsync(other.Id, today, [new AttendanceEntry(amina, AttendanceStatus.Absent)]);
        await attendance.SaveAsync(other.Id, today.AddDays(-1), [new AttendanceEntry(amina, AttendanceStatus.Late)]);
        await host.Get<IHifzSessionService>().AddAsync(new HifzSession { StudentId = omar.Id, SurahNumber = 1, SurahName = "Al-Fatiha", FromAyah = 1, ToAyah = 7, SessionDate = today });
        // Amina's 700 DZD payment counts toward this month and keeps her out of NoPaymentHistory.
        await host.Get<IFinanceService>().RecordUnallocatedPaymentAsync(amina.Id, 700m, CurrencyCode.DZD, PaymentMethod.Cash, DateTime.Now, null, null);

        var school = await host.Get<IStatsService>().GetDashboardAsync();
        Assert.Equal((1, 1), (school.HifzSessionsThisWeek, school.PaymentsThisMonth));
        Assert.Equal([0, 0, 0, 0, 0, 0, 1], school.AttendanceTrend.Select(p => p.Value));
        Assert.Equal(today.ToString("ddd"), school.AttendanceTrend[^1].Label);
        Assert.Equal([0, 0, 0, 0, 0, 0, 1], school.HifzTrend.Select(p => p.Value));
        Assert.Equal([("Present", 1), ("Absent", 1)], school.AttendanceBreakdown.Select(b => (b.Label, b.Value)));
        // The two Male students are Omar and Lone.
        Assert.Equal([("Male", 2), ("Female", 1)], school.StudentGenderBreakdown.Select(b => (b.Label, b.Value)));
        Assert.Equal(["Other", "Own"], school.TopClasses.Select(c => c.Label).Order());
        // Lone is in no class, so he is the only item in the work queue.
        Assert.Equal([("UnassignedStudent", "Lone Test")], school.WorkQueue.Select(i => (i.Kind, i.Title)));
        // Amina's 2 counts her Absent today and her Late yesterday; Omar's 1 counts his single
        // Absent.
        Assert.Equal(
            [("RepeatedAbsence", "Amina Test", "2"), ("RepeatedAbsence", "Omar Test", "1"), ("MissingParentPhone", "Lone Test", "!"),
             ("NoPaymentHistory", "Omar Test", "0"), ("NoPaymentHistory", "Lone Test", "0")],
            school.AttentionItems.Select(i => (i.Kind, i.Title, i.ValueText)));
        // Two RecentStudent items, because Lone's creation date was pushed back 20 days.
        Assert.Equal(
            ["RecentAttendance", "RecentAttendance", "RecentAttendance", "RecentHifz", "RecentPayment", "RecentStudent", "RecentStudent"],
            school.RecentActivity.Select(i => i.Kind).Order());
        Assert.Equal("700 DZD", school.RecentActivity.Single(i => i.Kind == "RecentPayment").ValueText);
        Assert.Equal((1, 1, 7), school.RecentActivity.Where(i => i.Kind == "RecentHifz").Select(i => (i.SurahNumber, i.FromAyah, i.ToAyah)).Single());

        // Signed in with the teacher's id, the dashboard covers only the "Own" class and Omar.
        host.SignIn(UserRole.Teacher, teacher.Id, "teacher1");
        var mine = await host.Get<IStatsService>().GetDashboardAsync();
        // The payment was Amina's, so this month's payments drop to 0 for this teacher.
        Assert.Equal((1, 1, 0), (mine.TodayAttendance, mine.HifzSessionsThisWeek, mine.PaymentsThisMonth));
        Assert.Equal([("Present", 1)], mine.AttendanceBreakdown.Select(b => (b.Label, b.Value)));
        Assert.Equal([("Male", 1)], mine.StudentGenderBreakdown.Select(b => (b.Label, b.Value)));
        // Lone is in none of this teacher's classes, so the work queue is empty.
        Assert.Empty(mine.WorkQueue);
        Assert.Equal([("RepeatedAbsence", "Omar Test")], mine.AttentionItems.Select(i => (i.Kind, i.Title)));
        Assert.Equal([("RecentAttendance", "Own"), ("RecentHifz", "Omar Test"), ("RecentStudent", "Omar Test")],
            mine.RecentActivity.Select(i => (i.Kind, i.Title)).Order());
    }
}
