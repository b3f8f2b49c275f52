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

public interface IFinanceService
{
    Task<IReadOnlyList<FeeStructure>> GetFeeStructuresAsync(bool activeOnly = true);
    Task<FeeStructure> SaveFeeStructureAsync(FeeStructure feeStructure);
    Task<FeeStructure?> GetClassDefaultFeeAsync(int classId);
    /// <summary>
    /// The amount is nullable, while currency and billing frequency are always supplied.
    /// </summary>
    Task<FeeStructure?> SaveClassDefaultFeeAsync(int classId, decimal? amount, CurrencyCode currency, BillingFrequency frequency);
    Task<bool> DeactivateFeeStructureAsync(int feeStructureId);
    Task<bool> ActivateFeeStructureAsync(int feeStructureId);
    Task<FeeStructureDeleteResult> DeleteFeeStructureAsync(int feeStructureId);

    Task<IReadOnlyList<StudentFinanceSummary>> GetStudentSummariesAsync(string? search = null);
    Task<IReadOnlyList<StudentPaymentPlanBalance>> GetStudentPaymentPlansAsync(int studentId, int? includeFeeStructureId = null);
    /// <summary>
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
    Task<bool> UpdatePaymentAsync(Payment payment);
    Task<bool> DeletePaymentAsync(int paymentId);
    Task<IReadOnlyList<Payment>> GetRecentPaymentsAsync(int take = 20);
    /// <summary>
    /// take defaults to 200 here, against 20 for GetRecentPaymentsAsync.
    /// </summary>
    Task<IReadOnlyList<Payment>> GetPaymentsAsync(string? studentSearch, DateTime? from, DateTime? to, int take = 200);

    Task<IReadOnlyList<PaymentReminder>> GetPaymentRemindersAsync();
    Task<MonthlyIncomeSummary> GetMonthlyIncomeSummaryAsync(DateTime? month = null);
}
