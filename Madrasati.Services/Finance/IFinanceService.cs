using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;

namespace Madrasati.Services.Finance;

/// <summary>
/// Deletion outcome; HasFinancialHistory is kept distinct from NotFound so callers can tell them
/// apart.
/// </summary>
public enum FeeStructureDeleteResult
{
    Deleted,
    NotFound,
    HasFinancialHistory
}

/// <summary>
/// Billing and payment management contract. All operations are performed under
/// the current authenticated user's context; finance roles and administrators only.
/// </summary>
public interface IFinanceService
{
    /// <summary>
    /// With activeOnly, plans without a class are left out as well; demo seed plans are never
    /// returned.
    /// </summary>
    Task<IReadOnlyList<FeeStructure>> GetFeeStructuresAsync(bool activeOnly = true);

    /// <summary>Creates or updates a fee plan and regenerates its billable charges.</summary>
    Task<FeeStructure> SaveFeeStructureAsync(FeeStructure feeStructure);

    /// <summary>
    /// Removes a fee plan only before any payment or allocation has referenced it.
    /// Finance history is deliberately preserved once money has been collected.
    /// </summary>
    Task<FeeStructureDeleteResult> DeleteFeeStructureAsync(int feeStructureId);

    /// <summary>
    /// Only active students are listed; the search matches first name, last name, parent name or
    /// parent phone by substring.
    /// </summary>
    Task<IReadOnlyList<StudentFinanceSummary>> GetStudentSummariesAsync(string? search = null);

    /// <summary>
    /// Returns the derived fee obligations that currently apply to the student's active enrollments.
    /// Each plan is reconciled independently from its auditable payments and unvoided allocations.
    /// </summary>
    Task<IReadOnlyList<StudentPaymentPlanBalance>> GetStudentPaymentPlansAsync(int studentId, int? includeFeeStructureId = null);

    /// <summary>
    /// Records collected money against one of the student's fee plans.
    /// Allocation to charges is derived in due-date order.
    /// Takes a fee structure id and no currency, unlike RecordUnallocatedPaymentAsync.
    /// </summary>
    Task<Payment> RecordPaymentAsync(
        int studentId,
        int feeStructureId,
        decimal amount,
        PaymentMethod method,
        DateTime paidAt,
        string? reference,
        string? notes);

    /// <summary>
    /// Records a declared collection for the student's account without selecting a fee plan.
    /// Has no fee structure id, so the currency is passed explicitly.
    /// </summary>
    Task<Payment> RecordUnallocatedPaymentAsync(
        int studentId,
        decimal amount,
        CurrencyCode currency,
        PaymentMethod method,
        DateTime paidAt,
        string? reference,
        string? notes);
    Task<IReadOnlyList<Payment>> GetRecentPaymentsAsync(int take = 20);

    /// <summary>
    /// Both bounds are whole days, so the whole to day is included; results are newest first and
    /// capped at take.
    /// take defaults to 200 here, against 20 for GetRecentPaymentsAsync.
    /// </summary>
    Task<IReadOnlyList<Payment>> GetPaymentsAsync(string? studentSearch, DateTime? from, DateTime? to, int take = 200);

    /// <summary>
    /// When a fee plan is set, currency and purpose come from that plan; only a plan-less payment
    /// keeps the currency sent in.
    /// </summary>
    Task<bool> UpdatePaymentAsync(Payment payment);

    /// <summary>
    /// One reminder per active student, for their earliest open charge due within the next seven
    /// days or already past due.
    /// </summary>
    Task<IReadOnlyList<PaymentReminder>> GetPaymentRemindersAsync();

    /// <summary>Summarizes obligations due and money collected for the calendar month containing <paramref name="month"/>.</summary>
    Task<MonthlyIncomeSummary> GetMonthlyIncomeSummaryAsync(DateTime? month = null);

    /// <summary>
    /// Returns false when no payment has that id.
    /// </summary>
    Task<bool> DeletePaymentAsync(int paymentId);

    /// <summary>
    /// Gets the class default fee when one has been configured; legacy level defaults are ignored.
    /// </summary>
    Task<FeeStructure?> GetClassDefaultFeeAsync(int classId);

    /// <summary>
    /// Creates or updates the class-specific default fee. A null amount deactivates it.
    /// The amount is nullable, while currency and billing frequency are always supplied.
    /// </summary>
    Task<FeeStructure?> SaveClassDefaultFeeAsync(
        int classId,
        decimal? amount,
        CurrencyCode currency,
        BillingFrequency frequency);

    /// <summary>
    /// Allows staff to unpublish a fee plan without altering already-billed obligations.
    /// </summary>
    Task<bool> DeactivateFeeStructureAsync(int feeStructureId);

    /// <summary>
    /// Allows a finance user to make an existing fee plan visible and billable again without retyping its definition.
    /// </summary>
    Task<bool> ActivateFeeStructureAsync(int feeStructureId);
}
