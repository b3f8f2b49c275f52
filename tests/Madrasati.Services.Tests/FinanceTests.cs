/*
 * Drives the finance service end to end, with a fresh host for each test. A plan saved for a class
 * bills charges to the students enrolled in it, and payments are allocated against those charges.
 * Summaries, plan lists, reminders and the monthly income report are then read back from the
 * result. Each test signs in first because the service checks the caller's role. Some tests edit
 * enrolment dates directly in the database so that billing starts earlier. The helpers build plans
 * with padded names, backdate an enrolment and unpack one student's four balance figures.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Services.Classes;
using Madrasati.Services.Finance;
using Microsoft.EntityFrameworkCore;

namespace Madrasati.Services.Tests;

/// <summary>
/// Fee plans, the charges they bill, payments and their allocation, through the services as
/// AddServices registers them.
/// </summary>
public sealed class FinanceTests
{
    /// <summary>
    /// Pads the name with spaces so tests can check that the service trims it. EffectiveFrom is six
    /// months back, earlier than any enrolment date these tests set.
    /// </summary>
    private static FeeStructure Plan(int classId, BillingFrequency frequency, decimal amount, string name)
        => new() { Name = $" {name} ", SchoolClassId = classId, Amount = amount, Currency = CurrencyCode.DZD, Frequency = frequency, EffectiveFrom = DateTime.Today.AddMonths(-6) };

    /// <summary>The student enrolled in the class some months ago: billing starts from there.</summary>
    private static async Task BackdateEnrollmentAsync(ServiceHost host, Student student, int months)
    {
        // SingleAsync throws unless the student has exactly one enrolment row, so call this only
        // after a single enrolment.
        var db = host.Get<AppDbContext>();
        (await db.ClassEnrollments.SingleAsync(e => e.StudentId == student.Id)).EnrollmentDate = DateTime.Today.AddMonths(-months).ToUniversalTime();
        await db.SaveChangesAsync();
    }

    /// <summary>Expected, paid, outstanding and credit of the one student found.</summary>
    private static (decimal, decimal, decimal, decimal) Balance(IReadOnlyList<StudentFinanceSummary> found)
    {
        // Assert.Single fails the test unless exactly one summary matched, so callers pass a
        // search or a setup that finds one student.
        var s = Assert.Single(found);
        return (s.ExpectedAmount, s.PaidAmount, s.Balance, s.CreditAmount);
    }

    [Fact]
    public async Task Fee_plans_are_saved_switched_off_and_on_and_deleted_only_without_history_and_a_class_has_a_default_fee()
    {
        // Each test gets its own host, and await using disposes it when the test ends.
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        var finance = host.Get<IFinanceService>();
        var omar = await host.AddStudentAsync("Omar");
        var schoolClass = await host.AddClassAsync("Al-Fatiha", null, omar);

        // The padded " Monthly " comes back trimmed, and a Monthly plan reports MonthlyTuition as
        // its purpose.
        var monthly = await finance.SaveFeeStructureAsync(Plan(schoolClass.Id, BillingFrequency.Monthly, 1000m, "Monthly"));
        Assert.Equal(("Monthly", "1", PaymentPurpose.MonthlyTuition), (monthly.Name, monthly.Level, monthly.Purpose));
        // A class takes one plan per frequency: a second Monthly plan for the same class is
        // refused even though its name and amount differ.
        await Assert.ThrowsAsync<InvalidOperationException>(() => finance.SaveFeeStructureAsync(Plan(schoolClass.Id, BillingFrequency.Monthly, 2000m, "Again")));
        var exam = await finance.SaveFeeStructureAsync(Plan(schoolClass.Id, BillingFrequency.OneTime, 300m, "Exam"));
        // The same rule holds for one-time plans.
        await Assert.ThrowsAsync<InvalidOperationException>(() => finance.SaveFeeStructureAsync(Plan(schoolClass.Id, BillingFrequency.OneTime, 400m, "Exam again")));

        // GetFeeStructuresAsync lists only active plans by default, so after Monthly is switched
        // off only the exam plan shows; activeOnly: false still counts both.
        Assert.True(await finance.DeactivateFeeStructureAsync(monthly.Id));
        Assert.Equal([exam.Id], (await finance.GetFeeStructuresAsync()).Select(f => f.Id));
        Assert.Equal(2, (await finance.GetFeeStructuresAsync(activeOnly: false)).Count);
        Assert.True(await finance.ActivateFeeStructureAsync(monthly.Id));
        Assert.Equal(2, (await finance.GetFeeStructuresAsync()).Count);

        // This payment gives Monthly financial history, which blocks its deletion below. The exam
        // plan has no payment and can be deleted.
        await finance.RecordPaymentAsync(omar.Id, monthly.Id, 500m, PaymentMethod.Cash, DateTime.Now, null, null);
        Assert.Equal(FeeStructureDeleteResult.HasFinancialHistory, await finance.DeleteFeeStructureAsync(monthly.Id));
        Assert.Equal(FeeStructureDeleteResult.Deleted, await finance.DeleteFeeStructureAsync(exam.Id));
        // Deleting the same id again reports NotFound rather than throwing.
        Assert.Equal(FeeStructureDeleteResult.NotFound, await finance.DeleteFeeStructureAsync(exam.Id));
        // Only a charge of the Monthly plan remains, so deleting the exam plan left none of its
        // own charges behind.
        Assert.Equal([monthly.Id], await host.Get<AppDbContext>().StudentCharges.Select(c => c.FeeStructureId).ToListAsync());

        // A class has no default fee until one is saved.
        Assert.Null(await finance.GetClassDefaultFeeAsync(schoolClass.Id));
        var annual = await finance.SaveClassDefaultFeeAsync(schoolClass.Id, 5000m, CurrencyCode.DZD, BillingFrequency.Annually);
        // Saving a default a second time updates the same row: the id is unchanged and the amount
        // becomes 6000.
        Assert.Equal(annual!.Id, (await finance.SaveClassDefaultFeeAsync(schoolClass.Id, 6000m, CurrencyCode.DZD, BillingFrequency.Annually))!.Id);
        var stored = await finance.GetClassDefaultFeeAsync(schoolClass.Id);
        // An Annually default is stored with the AnnualTuition purpose and is flagged as the class
        // default.
        Assert.Equal((6000m, PaymentPurpose.AnnualTuition, true), (stored!.Amount, stored.Purpose, stored.IsClassDefault));
        // A null amount removes the default and returns null.
        Assert.Null(await finance.SaveClassDefaultFeeAsync(schoolClass.Id, null, CurrencyCode.DZD, BillingFrequency.Annually));
        Assert.Null(await finance.GetClassDefaultFeeAsync(schoolClass.Id));
    }

    [Fact]
    public async Task The_finance_role_records_payments_but_only_administrators_manage_plans_and_teachers_see_no_money()
    {
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        var omar = await host.AddStudentAsync("Omar");
        var schoolClass = await host.AddClassAsync("Al-Fatiha", null, omar);
        var finance = host.Get<IFinanceService>();
        var plan = await finance.SaveFeeStructureAsync(Plan(schoolClass.Id, BillingFrequency.Monthly, 1000m, "Monthly"));

        // The receptionist may record payments and read summaries, but switching a plan off throws
        // UnauthorizedAccessException.
        host.SignIn(UserRole.Receptionist, username: "reception");
        await finance.RecordPaymentAsync(omar.Id, plan.Id, 1000m, PaymentMethod.Cash, DateTime.Now, "R-1", "");
        Assert.Equal(1000m, Assert.Single(await finance.GetStudentSummariesAsync()).PaidAmount);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => finance.DeactivateFeeStructureAsync(plan.Id));

        // A teacher is refused both the payment list and the reminders.
        host.SignIn(UserRole.Teacher, null, "teacher1");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => finance.GetPaymentsAsync(null, null, null));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => finance.GetPaymentRemindersAsync());
    }

    [Fact]
    public async Task Enrolment_under_active_plans_bills_monthly_annual_and_one_time_charges_and_balances_follow_payments()
    {
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        var finance = host.Get<IFinanceService>();
        var omar = await host.AddStudentAsync("Omar");
        var schoolClass = await host.AddClassAsync("Al-Fatiha");
        // There is one plan per frequency on one class. The enrolment below comes after them, so
        // it is billed under all three.
        var monthly = await finance.SaveFeeStructureAsync(Plan(schoolClass.Id, BillingFrequency.Monthly, 1000m, "Monthly"));
        var annual = await finance.SaveFeeStructureAsync(Plan(schoolClass.Id, BillingFrequency.Annually, 5000m, "Annual"));
        var exam = await finance.SaveFeeStructureAsync(Plan(schoolClass.Id, BillingFrequency.OneTime, 300m, "Exam"));
        Assert.True(await host.Get<IClassService>().EnrollStudentAsync(schoolClass.Id, omar.Id));
        // The enrolment moves two months back, so the monthly plan bills three months: two months
        // ago, last month and this month.
        await BackdateEnrollmentAsync(host, omar, 2);
        finance = host.Get<IFinanceService>();

        // The lower-case search term still finds Omar, and his summary names his class.
        Assert.Equal("Al-Fatiha", Assert.Single(await finance.GetStudentSummariesAsync("omar")).ClassNames);
        // The expected 8300 is three monthly charges of 1000, plus 5000 annual and 300 one-time.
        // Nothing is paid yet, so all 8300 is outstanding.
        Assert.Equal((8300m, 0m, 8300m, 0m), Balance(await finance.GetStudentSummariesAsync()));
        var charges = await host.Get<AppDbContext>().StudentCharges.OrderBy(c => c.DueDate).ThenBy(c => c.Id).ToListAsync();
        var year = DateTime.Today.Year;
        // Each period key shows its plan's rule. M carries year and month. Y carries the current
        // calendar year and the next. O carries the enrolment id, so a one-time fee is billed once
        // per enrolment. Sorted by due date and then id, the charge from two months back comes
        // first.
        Assert.Equal(
            [$"M:{DateTime.Today.AddMonths(-2):yyyy-MM}", $"Y:{year}-{year + 1}", $"O:{(await host.Get<AppDbContext>().ClassEnrollments.SingleAsync()).Id}", $"M:{DateTime.Today.AddMonths(-1):yyyy-MM}", $"M:{DateTime.Today:yyyy-MM}"],
            charges.Select(c => c.PeriodKey));
        Assert.Equal([1000m, 5000m, 300m, 1000m, 1000m], charges.Select(c => c.Amount));

        // 2500 against Monthly covers two of its 1000 charges and half of the third. 500 against
        // the exam's 300 leaves 200 over. Paid counts only what charges absorbed, 2500 + 300 =
        // 2800, so 8300 - 2800 = 5500 is outstanding and the 200 surplus is credit.
        await finance.RecordPaymentAsync(omar.Id, monthly.Id, 2500m, PaymentMethod.Cash, DateTime.Now, null, null);
        await finance.RecordPaymentAsync(omar.Id, exam.Id, 500m, PaymentMethod.Ccp, DateTime.Now, null, null);
        Assert.Equal((8300m, 2800m, 5500m, 200m), Balance(await finance.GetStudentSummariesAsync()));
        // Per plan, annual still owes 5000 and monthly owes 3000 - 2500 = 500. The exam owes
        // nothing and holds the 200 credit.
        var plans = await finance.GetStudentPaymentPlansAsync(omar.Id);
        Assert.Equal(
            [(annual.Id, 5000m, 0m), (monthly.Id, 500m, 0m), (exam.Id, 0m, 200m)],
            plans.Select(p => (p.FeeStructureId, p.OutstandingAmount, p.CreditAmount)));

        // A plan switched off bills no further period; the student keeps only the plans still offered.
        Assert.True(await finance.DeactivateFeeStructureAsync(annual.Id));
        // Annual still owes 5000, yet it drops out of the list once it is inactive.
        Assert.Equal([monthly.Id, exam.Id], (await finance.GetStudentPaymentPlansAsync(omar.Id)).Select(p => p.FeeStructureId));
        // Passing its id as the second argument brings the inactive plan back, for three plans.
        Assert.Equal(3, (await finance.GetStudentPaymentPlansAsync(omar.Id, annual.Id)).Count);
    }

    [Fact]
    public async Task Payments_are_recorded_allocated_edited_deleted_browsed_and_searched()
    {
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        var finance = host.Get<IFinanceService>();
        var omar = await host.AddStudentAsync("Omar");
        var amina = await host.AddStudentAsync("Amina", "Bakri", Gender.Female);
        var schoolClass = await host.AddClassAsync("Al-Fatiha", null, omar, amina);
        var monthly = await finance.SaveFeeStructureAsync(Plan(schoolClass.Id, BillingFrequency.Monthly, 1000m, "Monthly"));

        // Money taken without a plan stays as credit until it is put on one.
        var cash = await finance.RecordUnallocatedPaymentAsync(omar.Id, 1000m, CurrencyCode.DZD, PaymentMethod.Cash, DateTime.Now, null, null);
        // Null reference and notes come back as empty strings, and a payment without a plan has
        // the purpose Other.
        Assert.Equal((PaymentPurpose.Other, "", ""), (cash.Purpose, cash.Reference, cash.Notes));
        // Omar's one charge this month is 1000 unpaid. The unallocated 1000 counts as credit, not
        // as paid.
        Assert.Equal((1000m, 0m, 1000m, 1000m), Balance(await finance.GetStudentSummariesAsync("omar")));
        // Putting the payment on a plan through UpdatePaymentAsync allocates it, so paid becomes
        // 1000 and both outstanding and credit drop to 0.
        cash.FeeStructureId = monthly.Id;
        cash.Reference = " R-1 ";
        Assert.True(await finance.UpdatePaymentAsync(cash));
        Assert.Equal((1000m, 1000m, 0m, 0m), Balance(await finance.GetStudentSummariesAsync("omar")));
        var stored = await host.Get<AppDbContext>().Payments.Include(p => p.Allocations).SingleAsync(p => p.Id == cash.Id);
        // The stored row has its reference trimmed, its purpose taken from the plan, and
        // allocations that sum to the full amount.
        Assert.Equal(("R-1", PaymentPurpose.MonthlyTuition, 1000m), (stored.Reference, stored.Purpose, stored.Allocations.Sum(a => a.Amount)));

        // The payment is dated three days back so the date filters below can separate it from the
        // cash payment taken today. Its padded reference and notes are trimmed.
        var transfer = await finance.RecordPaymentAsync(amina.Id, monthly.Id, 400m, PaymentMethod.BankTransfer, DateTime.Today.AddDays(-3), " TR-9 ", " first ");
        Assert.Equal(("TR-9", "first"), (transfer.Reference, transfer.Notes));
        // Recent payments list the one taken now before the one from three days ago.
        Assert.Equal([cash.Id, transfer.Id], (await finance.GetRecentPaymentsAsync()).Select(p => p.Id));
        // The search matches the student's last name in any case.
        Assert.Equal([transfer.Id], (await finance.GetPaymentsAsync("bakri", null, null)).Select(p => p.Id));
        // A range of today to today takes in a payment made at any time that day, so only the cash
        // payment is returned.
        Assert.Equal([cash.Id], (await finance.GetPaymentsAsync(null, DateTime.Today, DateTime.Today)).Select(p => p.Id));
        // An upper bound of yesterday keeps only the transfer from three days back.
        Assert.Equal("Amina", (await finance.GetPaymentsAsync(null, null, DateTime.Today.AddDays(-1))).Single().Student!.FirstName);

        // Raising the transfer to the full 1000 re-allocates it and clears Amina's outstanding
        // amount.
        transfer.Amount = 1000m;
        Assert.True(await finance.UpdatePaymentAsync(transfer));
        Assert.Equal(0m, Balance(await finance.GetStudentSummariesAsync("amina")).Item3);

        // The second delete finds nothing and returns false, and updating the deleted payment also
        // returns false.
        Assert.True(await finance.DeletePaymentAsync(cash.Id));
        Assert.False(await finance.DeletePaymentAsync(cash.Id));
        Assert.False(await finance.UpdatePaymentAsync(cash));
        // With the cash payment gone, Omar owes his 1000 again and has no credit.
        Assert.Equal((1000m, 0m, 1000m, 0m), Balance(await finance.GetStudentSummariesAsync("omar")));
        // Only one plan exists in this test, so monthly.Id + 1 names no plan and recording against
        // it throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => finance.RecordPaymentAsync(omar.Id, monthly.Id + 1, 10m, PaymentMethod.Cash, DateTime.Now, null, null));
    }

    [Fact]
    public async Task Reminders_and_the_monthly_income_summary_follow_the_month_charges_and_payments()
    {
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        var finance = host.Get<IFinanceService>();
        var omar = await host.AddStudentAsync("Omar");
        var amina = await host.AddStudentAsync("Amina", "Bakri", Gender.Female);
        var fatiha = await host.AddClassAsync("Al-Fatiha", null, omar);
        // The enrolment moves one month back, so the monthly plan bills Omar for last month and
        // for this month.
        await BackdateEnrollmentAsync(host, omar, 1);
        // Amina is in a class that has no plan.
        await host.AddClassAsync("Al-Baqara", null, amina);
        var monthly = await finance.SaveFeeStructureAsync(Plan(fatiha.Id, BillingFrequency.Monthly, 1000m, "Monthly"));
        var paidAt = DateTime.Today.AddHours(9);
        await finance.RecordPaymentAsync(omar.Id, monthly.Id, 1500m, PaymentMethod.Cash, paidAt, null, null);

        // Although the 1500 was paid today, 1000 of it is counted under last month's charge, so
        // last month is fully collected at 100 percent with nothing remaining. Both active
        // students count, but only Omar paid.
        var lastMonth = await finance.GetMonthlyIncomeSummaryAsync(DateTime.Today.AddMonths(-1));
        Assert.Equal((2, 1, 100d), (lastMonth.ActiveStudents, lastMonth.PaidStudents, lastMonth.CollectionRate));
        Assert.Equal([new MonthlyIncomeAmount(CurrencyCode.DZD, 1000m)], lastMonth.PaidAmounts);
        Assert.Empty(lastMonth.RemainingAmounts);

        // This month, the other 500 meets the 1000 charge, leaving 500 and a collection rate of
        // 500 / 1000 = 50 percent.
        var thisMonth = await finance.GetMonthlyIncomeSummaryAsync();
        // With no argument the summary covers the current month, starting on its first day.
        Assert.Equal(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), thisMonth.MonthStart);
        Assert.Equal((1000m, 500m, 500m, 50d), (thisMonth.ExpectedAmounts.Single().Amount, thisMonth.PaidAmounts.Single().Amount, thisMonth.RemainingAmounts.Single().Amount, thisMonth.CollectionRate));

        // Amina's class has no plan, so only Omar owes this month's rest.
        var reminder = Assert.Single(await finance.GetPaymentRemindersAsync());
        // The reminder carries the whole last payment, 1500 on today's date, not just the part
        // allocated to this month.
        Assert.Equal((omar.Id, paidAt.Date, 1500m, CurrencyCode.DZD, true), (reminder.Student.Id, reminder.LastPaymentDate, reminder.LastPaymentAmount, reminder.Currency, reminder.HasPaymentHistory));
        Assert.True(reminder.IsOverdue);
    }

    [Fact]
    public async Task A_fee_falling_due_within_the_week_is_reminded_before_its_due_date()
    {
        await using var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        var finance = host.Get<IFinanceService>();
        var omar = await host.AddStudentAsync("Omar");
        var fatiha = await host.AddClassAsync("Al-Fatiha", null, omar);
        // The enrolment moves three days ahead, so billing starts on a date not yet reached.
        var db = host.Get<AppDbContext>();
        (await db.ClassEnrollments.SingleAsync()).EnrollmentDate = DateTime.Today.AddDays(3).ToUniversalTime();
        await db.SaveChangesAsync();
        // The plan is saved after the date change, and its charge falls due on the enrolment day.
        await finance.SaveFeeStructureAsync(Plan(fatiha.Id, BillingFrequency.Monthly, 1000m, "Monthly"));

        var reminder = Assert.Single(await finance.GetPaymentRemindersAsync());
        // The charge falls due in three days, inside the week, so a reminder is already given with
        // DaysUntilDue 3 and is not overdue.
        Assert.Equal((omar.Id, DateTime.Today.AddDays(3), 3, false), (reminder.Student.Id, reminder.DueDate, reminder.DaysUntilDue, reminder.IsOverdue));
    }
}
