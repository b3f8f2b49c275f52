using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;

namespace Madrasati.Services.Finance;

/// <summary>
/// A generated receivable displayed as current-date reminder context. The monetary state is
/// supplied by the charge/allocation ledger, never inferred from isolated payment rows.
/// Last-payment date and amount are nullable, and HasPaymentHistory is carried as its own flag.
/// </summary>
public sealed record PaymentReminder(
    Student Student,
    DateTime DueDate,
    DateTime? LastPaymentDate,
    decimal? LastPaymentAmount,
    CurrencyCode Currency,
    int DaysUntilDue,
    bool HasPaymentHistory)
{
    /// <summary>
    /// A charge due today counts as overdue, as does any negative day count.
    /// </summary>
    public bool IsOverdue => DaysUntilDue <= 0;
    public bool IsFirstCollection => !HasPaymentHistory;

    public string DaysLabel => DaysUntilDue < 0
        ? $"{Math.Abs(DaysUntilDue)} days late"
        : DaysUntilDue == 0
            ? "Due today"
            : $"{DaysUntilDue} days left";

    public string PreviousPaidLabel => LastPaymentDate is { } d ? d.ToString("dd MMM yyyy") : "—";

    public string PreviousAmountLabel => LastPaymentAmount is { } amt
        ? CurrencyDisplay.FormatAmount(amt, Currency)
        : "—";
}
